/*
 * A drop-down license picker. A toggle button opens a container that lists licenses, and typed
 * text filters that list. Picking a license sets the button label and raises OnSelectedChanged.
 * Refresh rebuilds the item models from a license list, sorts them by name and selects the
 * previous license again by id. The button stays disabled until the list is non-empty and
 * Interactable is true. LateUpdate closes the open list on a mouse press outside both the list and
 * the button, and closing also clears the filter text. Init must run first, since it wires the
 * button and the name search request.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using ui5;
using vim;

public sealed class FilteredScrollPickLicense : FilteredScroll<PickLicenseListBuilder, PickLicenseModel, PickLicenseView>
{
	[SerializeField]
	private TextButton5 toggleBtn;
	[SerializeField]
	private GameObject container;
	public Action<PickLicenseModel> OnSelectedChanged;
	public Action<bool> OnVisiblityChanged;

	private bool _forceDisabled;
	/// <summary>
	/// Starts true, so the toggle button stays disabled until a Refresh brings at least one
	/// license.
	/// </summary>
	private bool _noSelectionChoise = true;

	public PickLicenseModel selected { get; set; }

	public override void Init()
	{
		toggleBtn.onClick.AddListener( ToggleVisible );

		ConnectRequest( new LicenseItemSearchRequest( filterInput ) );
		base.Init();

		CheckInteractable();
	}

	public void ToggleVisible( bool visible )
	{
		this.IsActive = visible;
		this.container.SetActive( visible );
		if( this.OnVisiblityChanged != null ) this.OnVisiblityChanged( visible );
		if( visible == false ) filterInput.Clear();
	}

	public bool Visible
	{
		get { return this.container.activeSelf; }
	}

	private bool forceDisabled
	{
		get { return _forceDisabled; }
		set { _forceDisabled = value; CheckInteractable(); }
	}

	private bool noSelectionChoise
	{
		get { return _noSelectionChoise; }
		set { _noSelectionChoise = value; CheckInteractable(); }
	}

	private void CheckInteractable()
	{
		// The local flag is true when the button must be disabled for either reason, and the
		// button's interactable state is its negation.
		bool isInteractable = forceDisabled || noSelectionChoise;
		this.toggleBtn.button.interactable = !isInteractable;
	}

	public bool Interactable
	{
		get { return !forceDisabled && !noSelectionChoise; }
		set { forceDisabled = ( !value ); }
	}

	public void Clear()
	{
		Refresh( new List<vim.UserInfo.License>() );
	}

	public void Refresh( IList<vim.UserInfo.License> licList )
	{
		// The old models are released before the list is cleared. Each new model takes its
		// filtered flag from the current filter text, so the search still applies after a refresh.
		items.ForEach( it => it.Release() );
		this.items.Clear();
		for( int i = 0; i < licList.Count; i++ ) //Каждой плашке присваиваем значения и добавляем в общий список
		{
			PickLicenseModel newitem = new PickLicenseModel( licList[i] );
			newitem.Click += delegate { HandleLicenceClick( newitem ); };
			newitem.isFiltered = !this.filter.PassFilter( newitem );
			this.items.Add( newitem );
		}

		//Сортируем
		Comparison<PickLicenseModel> comparison = ( x, y ) => ( x.license.name.CompareTo( y.license.name ) );
		this.items.Sort( comparison );//из плашек

		// как только список обновлен - пытаемся восстановить выделение
		if( selected != null ) Select( selected.license, false );

		//обновление представления
		listBuilder.SetDirty();

		//Check if selection must be enabled
		this.noSelectionChoise = ( items.Count == 0 );
	}

	/// <summary>
	/// Matches by id, so the same license is found again in the models that Refresh rebuilt. If lic
	/// is not in the list, the selection is cleared. Example: the selection has id 7 and the
	/// refresh still holds 7, so the new model is highlighted and no event fires because the id is
	/// unchanged. If 7 is gone, the button text empties and OnSelectedChanged gets null.
	/// </summary>
	public void Select( vim.UserInfo.License lic, bool silent=false )
	{
		PickLicenseModel licmodel = items.Find( m => m.license.id == lic.id );
		Select( licmodel, silent );
	}

	private void Select( PickLicenseModel licmodel, bool silent )
	{
		// -1 stands for no previous selection, so any selected license differs from it and raises
		// the event.
		int selectedID = -1;
		if( selected != null )
		{
			selectedID = selected.license.id;
			selected.ToggleSelected( false );
		}

		selected = licmodel;

		//Усли такой плашки нет, то и делать нечего
		if( selected != null )
		{
			selected.ToggleSelected( true );
			toggleBtn.text = selected.license.name;
		}
		else
		{
			toggleBtn.text = string.Empty;
		}

		// silent suppresses only the event; the highlight and the button text change either way.
		if( !silent )
		{
			//Проверяем - нужно дергать событие или нет
			if( selected == null || ( selected.license.id != selectedID ) )
			{
				if( OnSelectedChanged != null ) OnSelectedChanged( selected );
			}
		}
	}

	private void ToggleVisible()
	{
		// The button's click handler flips visibility based on IsActive.
		ToggleVisible( !IsActive );
	}

	private void HandleLicenceClick( PickLicenseModel model )
	{
		// Clicking a license selects it with notification and then closes the list.
		Select( model.license, false );
		ToggleVisible( false );
	}

	// закрываем попап, если мышь нажата вне его
	private bool IsExternalClick
	{
		// Returns false when neither the left nor the right button went down this frame, and also
		// when the middle button went down. A press inside the list container or on the toggle
		// button does not count as external.
		get
		{
			//Внутренний клик
			if( !( Input.GetMouseButtonDown( 0 ) || Input.GetMouseButtonDown( 1 ) ) || Input.GetMouseButtonDown( 2 ) )
				return false;

			// click on container
			RectTransform rectTr = this.container.transform as RectTransform;
			if( RectTransformUtility.RectangleContainsScreenPoint( rectTr, Input.mousePosition ) ) return false;

			// click on button
			rectTr = this.toggleBtn.transform as RectTransform;
			if( RectTransformUtility.RectangleContainsScreenPoint( rectTr, Input.mousePosition ) ) return false;

			return true;
		}
	}

	private void LateUpdate()
	{
		// No check runs while the toggle button itself is not visible or the list is closed.
		if( !UIHelper.IsVisible( this.toggleBtn.button ) ) return;
		if( !Visible ) return; // если колонка скрыта, то нет смысла слушать события клавиатуры

		if( IsExternalClick ) ToggleVisible( false );
	}

	class LicenseItemSearchRequest : SearchRequest5<PickLicenseModel>
	{
		public LicenseItemSearchRequest( SimpleFilterViewImpl5 view, int orderId = 0 )
			: base( view, orderId )
		{
		}

		public override bool MatchFilter( PickLicenseModel item )
		{
			// An empty request matches every license. Otherwise the name is tested
			// case-insensitively for the text, so "pro" matches "Pro Annual".
			if( this.StringRequest == String.Empty )
				return true;

			return item.license.name.ToLower().Contains( this.StringRequest.ToLower() );
		}
	}
}
