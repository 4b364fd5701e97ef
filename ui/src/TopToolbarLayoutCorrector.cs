/*
 * Keeps two layout roots below the top toolbar: whenever the toolbar container is enabled or
 * disabled, both get a top inset of 33 if the toolbar is visible and 0 otherwise.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(SuperTopToolbar))]
public sealed class TopToolbarLayoutCorrector : MonoBehaviour
{

	[SerializeField]
	private iGUIElement iGUILayoutRoot;

	[SerializeField]
	private RectTransform ui5LayoutRoot;

	private SuperTopToolbar topToolBar;


	/// <summary>
	/// -1 matches neither 33 nor 0, so the first Refresh always applies the margin.
	/// </summary>
	private int _top = -1;

	#region Constructors

	private int TopMargin
	{
		get { return _top; }
		set {
			if (_top == value)
				return;

			_top = value;
			var margin = iGUILayoutRoot.margin;
			margin.top = _top;
			iGUILayoutRoot.setMargin(margin);

			ui5LayoutRoot.offsetMax = new Vector2(0, -_top);
		}
	}

	#endregion

	#region Methods

	private void Awake() {
		topToolBar = GetComponent<SuperTopToolbar>();
	}

	private void Start() {
		topToolBar.container.enableCallback += Refresh;
		topToolBar.container.disableCallback += Refresh;
		Refresh();
	}

	private void Refresh(iGUIElement e) {
		Refresh();
	}

	private void Refresh() {
		TopMargin = topToolBar.IsVisible ? 33 : 0;
	}

	#endregion
}
