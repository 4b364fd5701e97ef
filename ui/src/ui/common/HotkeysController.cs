/*
 * Collects hotkey actions queued during a frame and, in LateUpdate, logs them all and invokes only
 * the one with the highest Priority before clearing the queue. Actions are keyed through the
 * priority comparer, so a second action with the same Priority as one already queued counts as
 * present and is dropped, and the first one queued wins.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ui.common
{
	public sealed class HotkeysController : MonoBehaviour
	{
		private SortedList<IHotKeyAction, EventWrapper> actions = new SortedList<IHotKeyAction, EventWrapper>( new HotKeyActionComparer() );

		public void QueueAction(IHotKeyAction action, EventWrapper e)
		{
			if (actions.ContainsKey(action))
				return;

			actions.Add(action, e);
		}

		public static HotkeysController Instance
		{
			get { return aux.Singleton<HotkeysController>.Instance; }
		}

		public static HotkeysController Initialize()
		{
			return Instance;
		}

		private void LateUpdate()
		{
			ProcessEvents();
		}

		private void ProcessEvents()
		{
			if (actions.Count == 0)
				return;

			// Lists every queued action; only index 0, the highest priority, is run.
			var message = "frame: " + Time.frameCount + ", activated elements: " + actions.Count + ", " + Event.current;
			for (int i = 0; i < actions.Count; ++i)
			{
				var action = actions.Keys[i];
				message += $"\n    {(i == 0 ? " - IS ACTIVE" : " - will ignored")}: {action}";
			}
			Debug.Log(message);

			var first = actions.Keys[0];
			var e = actions[first];
			first.Invoke(e);
			actions.Clear();
		}

		class HotKeyActionComparer : IComparer<IHotKeyAction>
		{

			public int Compare(IHotKeyAction x, IHotKeyAction y)
			{
				// Swapping the arguments sorts by descending Priority, and a null action sorts
				// after every non-null one.
				return CompareImpl(y, x);
			}

			private int CompareImpl(IHotKeyAction x, IHotKeyAction y)
			{
				if (null == x && null == y)
					return 0;

				if (null == x)
					return -1;

				if (null == y)
					return 1;

				return x.Priority.CompareTo(y.Priority);
			}
		}

	}
}
