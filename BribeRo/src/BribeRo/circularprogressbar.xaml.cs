/*
 * Animates a spinner by making one of twelve elements, C0 to C11, visible at a time. A
 * background-priority DispatcherTimer ticks every 75 ms, and each tick hides the current element
 * and shows the next, so a full turn takes 900 ms. The timer runs while the control is visible and
 * stops when it is hidden or unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BribeRo
{
	public partial class CircularProgressBar : UserControl
	{
		private readonly DispatcherTimer animationTimer;

		/// <summary>
		/// -1 means no element is shown yet, so the first tick has nothing to hide.
		/// </summary>
		private int step = -1;

		public CircularProgressBar()
		{
			InitializeComponent();
			animationTimer = new DispatcherTimer(DispatcherPriority.Background, base.Dispatcher);
			animationTimer.Interval = new TimeSpan(0, 0, 0, 0, 75);
		}

		private void Start()
		{
			animationTimer.Tick += HandleAnimationTick;
			animationTimer.Start();
		}

		private void Stop()
		{
			animationTimer.Stop();
			// Detaching here balances the subscription made in Start.
			animationTimer.Tick -= HandleAnimationTick;
		}

		private void showFrame(int indx, bool show)
		{
			Visibility visibility = (show ? Visibility.Visible : Visibility.Collapsed);
			switch (indx)
			{
			case 0:
				C0.Visibility = visibility;
				break;
			case 1:
				C1.Visibility = visibility;
				break;
			case 2:
				C2.Visibility = visibility;
				break;
			case 3:
				C3.Visibility = visibility;
				break;
			case 4:
				C4.Visibility = visibility;
				break;
			case 5:
				C5.Visibility = visibility;
				break;
			case 6:
				C6.Visibility = visibility;
				break;
			case 7:
				C7.Visibility = visibility;
				break;
			case 8:
				C8.Visibility = visibility;
				break;
			case 9:
				C9.Visibility = visibility;
				break;
			case 10:
				C10.Visibility = visibility;
				break;
			case 11:
				C11.Visibility = visibility;
				break;
			}
		}

		private void HandleAnimationTick(object sender, EventArgs e)
		{
			if (step >= 0)
			{
				showFrame(step, show: false);
			}
			// From 11 the step wraps to 12 % 12 = 0. It stays between -1 and 11, so the checked
			// arithmetic cannot overflow.
			step = checked((step + 1) % 12);
			showFrame(step, show: true);
		}

		private void HandleLoaded(object sender, RoutedEventArgs e)
		{
			step = -1;
		}

		private void HandleUnloaded(object sender, RoutedEventArgs e)
		{
			Stop();
		}

		private void HandleVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// NewValue is unboxed as bool, so this handler suits a bool property change such as
			// IsVisible.
			bool flag = (bool)e.NewValue;
			if (flag)
			{
				Start();
			}
			else
			{
				Stop();
			}
		}
	}
}
