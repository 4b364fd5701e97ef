/*
 * Extends the WPF Button with a selection flag and four image paths for the pressed, default,
 * hover and disabled looks, all stored as dependency properties so styles and bindings can target
 * them. The class never reads these values itself, so which image appears depends on the template
 * that binds them.
 */
using System.Windows;
using System.Windows.Controls;

namespace BribeRo
{
	public class BitmapButton : Button
	{
		/// <summary>
		/// Registered without metadata, so an unset IsSelected reads false and each image path
		/// reads null.
		/// </summary>
		public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool), typeof(BitmapButton));

		public static readonly DependencyProperty ClickImageProperty = DependencyProperty.Register("ClickImage", typeof(string), typeof(BitmapButton));

		public static readonly DependencyProperty DefImageProperty = DependencyProperty.Register("DefImage", typeof(string), typeof(BitmapButton));

		public static readonly DependencyProperty OverImageProperty = DependencyProperty.Register("OverImage", typeof(string), typeof(BitmapButton));

		public static readonly DependencyProperty DisImageProperty = DependencyProperty.Register("DisImage", typeof(string), typeof(BitmapButton));

		public bool IsSelected
		{
			get
			{
				return (bool)GetValue(IsSelectedProperty);
			}
			set
			{
				SetValue(IsSelectedProperty, value);
			}
		}

		public string ClickImage
		{
			get
			{
				return (string)GetValue(ClickImageProperty);
			}
			set
			{
				SetValue(ClickImageProperty, value);
			}
		}

		public string DefImage
		{
			get
			{
				return (string)GetValue(DefImageProperty);
			}
			set
			{
				SetValue(DefImageProperty, value);
			}
		}

		public string OverImage
		{
			get
			{
				return (string)GetValue(OverImageProperty);
			}
			set
			{
				SetValue(OverImageProperty, value);
			}
		}

		public string DisImage
		{
			get
			{
				return (string)GetValue(DisImageProperty);
			}
			set
			{
				SetValue(DisImageProperty, value);
			}
		}

		/// <summary>
		/// Overriding DefaultStyleKey makes WPF look for a theme style keyed by BitmapButton;
		/// without it the control would render with the inherited Button style.
		/// </summary>
		static BitmapButton()
		{
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BitmapButton), new FrameworkPropertyMetadata(typeof(BitmapButton)));
		}
	}
}
