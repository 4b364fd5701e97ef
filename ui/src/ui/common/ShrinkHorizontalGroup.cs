using System.Collections;
using System.Collections.Generic;
using amazon.lib;
using aux;
using iGUI;
using UnityEngine;

namespace ui.common
{
	/// <summary>
	/// Shrink horizontal group.
	/// </summary>
	[ExecuteInEditMode]
	[RequireComponent(typeof(iGUIContainer))]
	public class ShrinkHorizontalGroup : MonoBehaviour
	{
		private iGUIContainer Holder;

		private List<Shrinker> shrinkers = new List<Shrinker>();

		private List<iGUIElement> nonShrinkers = new List<iGUIElement>();
		
		/// <summary>
		/// Initialize this instance.
		/// </summary>
		private void Initialize()
		{
			Holder = GetComponent<iGUIContainer> ();
			// The group forces a dense horizontal layout so items sit side by side after resizing.
			Holder.layout = iGUILayout.HorizontalDense;
			
			shrinkers.Clear ();
			nonShrinkers.Clear ();
			
			// Only direct items are sorted; those with a Shrinker grow, the rest keep their width.
			foreach (var item in Holder.items) {
				var component = item.GetComponent<Shrinker>();
				
				if (component != null) {
					shrinkers.Add ( component );
				} else {
					nonShrinkers.Add (item);
				}
			}
		}

		/// <summary>
		/// Starts this instance: collects the group items and rearranges them.
		/// </summary>
		void Start ()
		{
			Initialize();
			Rearange ();
		}
		
		/// <summary>
		/// Raises the enable event.
		/// </summary>
		void OnEnable()
		{
			// Events are only hooked up at runtime, not while editing in the editor.
			if (!Application.isEditor || Application.isPlaying) {
				Events.Subscribe<ResolutionChange> (HandlerResolutionWasChanged);
				
				RevisionControl.Instance.TicketChanged += HandlerTicketWasChanged;
			}
		}

		/// <summary>
		/// Raises the disable event.
		/// </summary>
		void OnDisable()
		{
			if (!Application.isEditor || Application.isPlaying) {
				Events.Unsubscribe<ResolutionChange> (HandlerResolutionWasChanged);
				
				// The instance may already be gone when objects are torn down, hence the null
				// check.
				if (RevisionControl.Instance != null) {
					RevisionControl.Instance.TicketChanged -= HandlerTicketWasChanged;
				}
			}
		}

		/// <summary>
		/// Handlers the resolution was changed.
		/// </summary>
		/// <param name="e">E.</param>
		private void HandlerResolutionWasChanged( ResolutionChange e )
		{
			Rearange ();
		}

		/// <summary>
		/// Handlers the ticket was changed.
		/// </summary>
		/// <param name="ticket">Ticket.</param>
		private void HandlerTicketWasChanged( ITicket ticket )
		{
			// Held back one frame so the layout settles before the widths change.
			StartCoroutine(RearangeWithDelay());
		}
		
		/// <summary>
		/// Rearanges as coroutine with 1 frame delay.
		/// </summary>
		/// <remarks>
		/// As ITicket's are used frequently to use deferred (iterational)  
		/// layout rearangement in order the script will not affect other 
		/// components (such as keyboard positioning which is very sensitive 
		/// to scale).
		/// </remarks>
		/// <returns>The with delay.</returns>
		private IEnumerator RearangeWithDelay () {
			yield return null; // skip 1 frame

			Rearange();
		}
		
		/// <summary>
		/// Rearange this instance.
		/// </summary>
		[ContextMenu("Rearange")]
		private void Rearange()
		{
			// With no shrinkers there is nothing to stretch, and dividing by zero is avoided.
			if ( shrinkers == null || shrinkers.Count == 0 ) {
				return;
			}

			// gets totla minimal sum width.
			float minWidthSum = 0f;
			foreach ( var shrinker in shrinkers ) {
				minWidthSum += shrinker.minimalSize.x;
			}
			
			float nsWidthSum = 0f;
			foreach ( var nonShrinker in nonShrinkers ) {
				nsWidthSum += nonShrinker.positionAndSize.width;
			}

			// minimal width of all the items
			float minSum =  minWidthSum + nsWidthSum;
			
			// calculate the available width.
			float widthOccupied = UnityHelpers.ui3ScreenWidth - Holder.padding.left - Holder.padding.right;
			
			// Example: screen 320, paddings 10 each, minimal sum 200 gives remaining 100; two
			// shrinkers each grow by 50.
			float remaining = widthOccupied - minSum;

			// only grow the shrinkers, never shrink them
			float shrinkerWidth = 
				remaining <= 0 
				? 
				0 
				:
				remaining / shrinkers.Count;

			// let's rearrange now
			foreach ( var shrinker in shrinkers ) {
				// find whether there is space to grow further
				Vector2 size = shrinker.minimalSize;

				// let's find our dimensions
				size.x += shrinkerWidth;

				shrinker.Resize(size);
			}

			// for ios we can't have same logic for refreshing group layout
			if (!Application.isEditor || Application.isPlaying) {
				// The group is refreshed only at runtime; in the editor the sizes alone are set.
				Holder.refreshRect ();
			}
		}

		void OnValidate()
		{
			// In the editor OnValidate can come before Start, so items are collected here first.
			if (Holder == null) {
				Initialize();
			}

			Rearange();
		}
	}
}
