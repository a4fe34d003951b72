using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Syrevex.Customizer
{
	/// <summary>
	/// Interaction logic for EditableTextBlock.xaml
	/// </summary>
	public partial class EditableTextBlock : UserControl
	{
		public delegate void OnEditedEvent();
		/// <summary>
		/// Raised when edit mode is left with Text different from the snapshot taken on entry.
		/// </summary>
		public OnEditedEvent EditedEvent;

		/// <summary>
		/// The edit TextBox writes this on every keystroke, so the entry snapshot is the only
		/// record of the prior value.
		/// </summary>
		public static readonly DependencyProperty TextProperty =
			DependencyProperty.Register("Text", typeof(String), typeof(EditableTextBlock),
			new PropertyMetadata(""));

		public static readonly DependencyProperty IsEditableProperty =
			DependencyProperty.Register("IsEditable", typeof(bool), typeof(EditableTextBlock),
			new PropertyMetadata(true));


		public static readonly DependencyProperty IsInEditModeProperty =
			DependencyProperty.Register("IsInEditMode", typeof(bool), typeof(EditableTextBlock),
				new PropertyMetadata(false));

		string _lastText;
		object _metadata;
		bool _allowEmptyText;
		string _reference;
		string _visibility;

		/// <summary>
		/// Constructor
		/// </summary>
		public EditableTextBlock()
		{
			this.InitializeComponent();
			this.Focusable = true;
			// Null hides the dashed focus rectangle on the control itself.
			this.FocusVisualStyle = null;
			_lastText = null;
			_metadata = null;
			_allowEmptyText = false;
		}

		#region Public Properties
		/// <summary>
		/// Gets or sets the text metadata
		/// </summary>
		public object Metadata
		{
			get { return _metadata; }
			set { _metadata = value; }
		}

		/// <summary>
		/// Gets or sets the reference
		/// </summary>
		public string Reference
		{
			get { return _reference; }
			set { _reference = value; }
		}

		/// <summary>
		/// Gets or sets the visibility string
		/// </summary>
		public string VisibilityString
		{
			get { return _visibility; }
			set { _visibility = value; }
		}

		/// <summary>
		/// Gets or sets the text
		/// </summary>
		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		/// <summary>
		/// Gets or set whether the text can be edited
		/// </summary>
		public bool IsEditable
		{
			get { return (bool)GetValue(IsEditableProperty); }
			set { SetValue(IsEditableProperty, value); }
		}

		/// <summary>
		/// Gets or sets whether empty text is allowed
		/// </summary>
		public bool AllowEmptyText
		{
			get { return _allowEmptyText; }
			set { _allowEmptyText = value; }
		}

		/// <summary>
		/// Gets or set the edit mode
		/// </summary>
		public bool IsInEditMode
		{
			get
			{
				// A non-editable block never reports edit mode, whatever value is stored.
				if (false == IsEditable)
				{
					return false;
				}
				return (bool)GetValue(IsInEditModeProperty);
			}
			set
			{
				// Ignored while not editable.
				if (IsEditable)
				{
					if (value)
					{
						_lastText = Text;
					}
					else if (IsInEditMode && Text != _lastText)
					{
						// Raised once, on leaving edit mode, before the value changes, so handlers
						// still see edit mode on. A block with no handler raises nothing.
						EditedEvent?.Invoke();
					}
					SetValue(IsInEditModeProperty, value);
				}
			}
		}
		#endregion

		#region Event Handlers
		/// <summary>
		/// Callback for the set the keyboard focus
		/// </summary>
		void OnLoaded(object sender, RoutedEventArgs e)
		{
			// Runs when the edit template's TextBox is created; selecting all lets typing replace
			// the text.
			TextBox textBox = sender as TextBox;
			textBox.Focus();
			textBox.SelectAll();
		}

		/// <summary>
		/// Callback for lose of keyboard focus
		/// </summary>
		void OnLostFocus(object sender, RoutedEventArgs e)
		{
			IsInEditMode = false;
		}

		/// <summary>
		/// Callback for key events
		/// </summary>
		void OnKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				// Whitespace-only text keeps edit mode open unless AllowEmptyText is set; losing
				// focus commits regardless.
				if (AllowEmptyText || Text.Trim().Length > 0)
				{
					IsInEditMode = false;
					e.Handled = true;
				}
			}
			else if (e.Key == Key.Escape)
			{
				// Restored before edit mode is left, so a cancelled edit raises no EditedEvent.
				Text = _lastText;
				IsInEditMode = false;
				e.Handled = true;
			}
		}
		#endregion
	}
}
