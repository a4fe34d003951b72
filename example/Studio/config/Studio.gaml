<?xml version="1.0" encoding="utf-8"?>
<!-- The host's standard layout in its plainest form, for the example host. -->
<GAML>
  <Tabs>
    <DataSource Key="ScanToolsVisibility" Type="Syrevex.Apps.Generic.ADPUtils.MultiPhaseChecker" PhaseNames="Point,Scan" />
    <Tab i18n_Text="Home" CustomizerName="Home (Studio)" Availability="All">
      <Group i18n_Text="Clipboard" Ref="Clipboard">
        <Button Ref="Copy" i18n_Text="Copy" Image="localresource:Images/swirl.png" />
        <Button Ref="Paste" i18n_Text="Paste" />
        <Menu i18n_Text="Views" Image="localresource:Images/swirl.png">
          <Button Ref="Front View" i18n_Text="Front" />
          <Button Ref="Top View" i18n_Text="Top" />
        </Menu>
      </Group>
      <Group i18n_Text="Display" Availability="Standard">
        <ButtonGroup i18n_Text="Shading">
          <Button Ref="Smooth Shading" i18n_Text="Smooth" />
          <Button Ref="Flat Shading" i18n_Text="Flat" />
        </ButtonGroup>
        <Layout>
          <Toggle Ref="Show Grid" i18n_Text="Grid" />
          <CheckBox Ref="Show Axes" i18n_Text="Axes" />
        </Layout>
      </Group>
    </Tab>
    <Tab i18n_Text="Points" Availability="Standard">
      <Group i18n_Text="Scan Tools" Visibility="@ScanToolsVisibility.Value">
        <Button Ref="Sample Points" i18n_Text="Sample" Image="localresource:Images/swirl.png" />
        <Button Ref="Reduce Noise" i18n_Text="Reduce Noise" />
      </Group>
    </Tab>
    <Tab i18n_Text="Curves">
      <Group i18n_Text="Create">
        <Button Ref="Draw Curve" i18n_Text="Draw" />
      </Group>
    </Tab>
    <Tab i18n_Text="Expert" Availability="Advanced">
      <Group i18n_Text="Macros">
        <Button Ref="Run Macro" i18n_Text="Run" />
      </Group>
    </Tab>
    <Tab i18n_Text="Blade" License="Blade">
      <Group i18n_Text="Airfoil">
        <Button Ref="Fit Airfoil" i18n_Text="Fit" />
      </Group>
    </Tab>
    <Context Name="EditSketchContext" i18n_Text="Active" Visibility="@SketchProfileTabVisibility.Value">
      <Tab i18n_Text="Edit Sketch" Visibility="@SketchProfileTabVisibility.Value">
        <Group i18n_Text="Sketch">
          <Button Ref="Line" i18n_Text="Line" />
        </Group>
      </Tab>
    </Context>
  </Tabs>
</GAML>
