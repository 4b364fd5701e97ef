/*
 * A Button that shows the signed-in user's avatar, name and connection state. Its setters ignore
 * the value assigned and read UserInfo.CurrentUser or Web.LastConnected instead. Any assignment
 * therefore refreshes the stored property from that state, and updateProperties refreshes all
 * three at once.
 */
using amazon.lib;
using System.Windows;
using System.Windows.Controls;
using vim;

namespace BribeRo
{
	public class SignButton : Button
	{
		public static readonly DependencyProperty UserImageProperty = DependencyProperty.Register("UserImage", typeof(string), typeof(SignButton));

		public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(SignButton));

		private static string onlineImage = "../pictures/avatar_online.png";

		private static string offlineImage = "../pictures/avatar_offline.png";

		public static readonly DependencyProperty OnlineImageProperty = DependencyProperty.Register("OnlineImage", typeof(string), typeof(SignButton));

		public string UserImage
		{
			get
			{
				return (string)GetValue(UserImageProperty);
			}
			set
			{
				// This logic runs only through the CLR setter; a direct SetValue on
				// UserImageProperty stores its value unchanged.
				if (UserInfo.CurrentUser != null)
				{
					SetValue(UserImageProperty, UserInfo.CurrentUser.AvatarUrl);
				}
				else
				{
					SetValue(UserImageProperty, null);
				}
			}
		}

		public string UserName
		{
			get
			{
				return (string)GetValue(UserNameProperty);
			}
			set
			{
				if (UserInfo.CurrentUser != null)
				{
					// Spaces become line breaks, so "First Last" is shown as two lines.
					SetValue(UserNameProperty, UserInfo.CurrentUser.FullName.Replace(" ", "\n"));
				}
				else
				{
					SetValue(UserNameProperty, null);
				}
			}
		}

		public string OnlineImage
		{
			get
			{
				return (string)GetValue(OnlineImageProperty);
			}
			set
			{
				if (Web.LastConnected)
				{
					SetValue(OnlineImageProperty, onlineImage);
				}
				else
				{
					SetValue(OnlineImageProperty, offlineImage);
				}
			}
		}

		static SignButton()
		{
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SignButton), new FrameworkPropertyMetadata(typeof(SignButton)));
		}

		public void updateProperties()
		{
			// The chained assignment only triggers the setters. The empty strings and offlineImage
			// are discarded in favour of the current user and connection state.
			UserImage = (UserName = "");
			OnlineImage = offlineImage;
		}
	}
}
