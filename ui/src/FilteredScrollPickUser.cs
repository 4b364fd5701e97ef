/*
 * A drop-down picker for team users. A toggle button opens a filterable list of users, and
 * choosing one shows that user's full name or email on the button and raises OnSelectedChanged
 * with the user. Refresh sorts the given users by display name, rebuilds the item models and
 * restores the previous selection. Users are matched by email because the same person may arrive
 * as a different object. Clearing the selection raises the event with null. The button stays
 * disabled while the list is empty or after Interactable is set to false, and a press outside the
 * open list closes it.
 */
using System;
using UnityEngine;


using ui5;
using ralveto;
using aux;

public sealed class FilteredScrollPickUser : FilteredScroll<PickUserListBuilder, PickUserModel, PickUserView>
{
	[SerializeField]
	private TextButton5 toggleBtn;
	[SerializeField]
	private GameObject container;
	public Action<Project.TeamUser> OnSelectedChanged;
	public Action<bool> OnVisiblityChanged;

	private bool _forceDisabled;
	private bool _noSelectionChoise = true;

	/// <summary>
	/// Only Select and ClearSelected assign it, and both update the button text along with it.
	/// </summary>
	public PickUserModel selected { get; private set; }

	public override void Init()
	{
		toggleBtn.onClick.AddListener( ToggleVisible );

		ConnectRequest( new TeamItemSearchRequest( filterInput ) );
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
		bool isInteractable = forceDisabled  || noSelectionChoise;
		this.toggleBtn.button.interactable = !isInteractable;
	}
	
	public bool Interactable
	{
		// Write-only. false disables the toggle button whatever the list holds; true enables it
		// again only if the list is non-empty.
		set { forceDisabled = ( !value ); }
	}

	public void Clear()
	{
		// Empties the list, then drops the selection and notifies listeners with null even if
		// nothing was selected.
		Refresh( new System.Collections.Generic.List<Project.TeamUser>() );
		ClearSelected();
	}

	public void Refresh( System.Collections.Generic.List<Project.TeamUser> userlist )
	{
		items.ForEach( it => it.Release() );
		this.items.Clear();

		// сортируем список пользователей по имени
		Comparison<Project.TeamUser> comparison = ( x, y ) =>
		{
			// Null users sort after all others, and two nulls compare equal.
			if( x == null && y == null ) return 0;
			if( x == null ) return 1;
			if( y == null ) return -1;
			string X = TypeHelper.FullNameOrEmail( x ); // возможно был-фулл-нэйм, возможно его не было и используется еМайл
			string Y = TypeHelper.FullNameOrEmail( y );
			return X.CompareTo( Y );
		};
		// Sorts the caller's list in place before the models are built, so the item order follows
		// the display name.
		userlist.Sort( comparison );
		
		for( int i = 0; i < userlist.Count; i++ ) //Каждой плашке присваиваем значения и добавляем в общий список
		{
			PickUserModel newitem = new PickUserModel( userlist[i] );
			newitem.Click += delegate { HandleOwnerClick( newitem ); };
			// The filter is applied straight away, so an active search still hides new items that
			// don't match.
			newitem.isFiltered = !this.filter.PassFilter( newitem );
			this.items.Add( newitem );
		}

		// как только список обновлен - пытаемся восстановить выделение
		if( selected != null ) Select( selected.user );

		//обновление представления
		listBuilder.SetDirty();

		//Check if selection must be enabled
		this.noSelectionChoise = ( items.Count == 0 );
	}

	/// <summary>
	/// Returns true when the user is selected now or was already selected. Returns false when user
	/// is null, which clears the selection, or when no item has that email; in that second case the
	/// current selection and button text stay as they are.
	/// </summary>
	public bool Select( Project.TeamUser user )
	{
		if( user == null )
		{
			ClearSelected();
			return false;
		}

		// The previous email decides whether the event fires. After a Refresh the models are new
		// objects, so the same user is selected again without notifying listeners.
		string prevUserEmail = string.Empty;
		if( selected != null ) prevUserEmail = selected.user.EMail;

		// т.к. user в this.items не всегда один и тот же объект
		// ищем такого пользователя по имени (в таком случае, user == this.items[i].user)
		PickUserModel pickUserModel = items.Find( m => ( m.user.EMail == user.EMail ) );
		// The model is already selected, so nothing changes and no event fires.
		if( pickUserModel != null && ( pickUserModel == selected ) ) return true;

		if( pickUserModel != null )
		{
			//Деактивируем старую плашку, если нужно
			if( selected != null ) selected.ToggleSelected( false );

			//Устанавливаем выбранной новую
			//Меняем представление
			selected = pickUserModel;
			selected.ToggleSelected( true );
			toggleBtn.text = TypeHelper.FullNameOrEmail( selected.user );

			if( prevUserEmail != selected.user.EMail && OnSelectedChanged != null )
			{
				OnSelectedChanged( selected.user );
			}
			return true;
		}

		return false; 
	}

	private void ClearSelected()
	{
		if( selected != null ) selected.ToggleSelected( false );
		selected = null;
		toggleBtn.text = string.Empty;
		// Fires every time, even when selected was already null.
		if( OnSelectedChanged != null ) OnSelectedChanged( null );
	}

	private void ToggleVisible()
	{
		ToggleVisible( !IsActive );
	}

	private void HandleOwnerClick( PickUserModel userModel )
	{
		// Clicking a user selects it and then closes the list.
		Select( userModel.user );
		ToggleVisible( false );
	}

	// закрываем попап, если мышь нажата вне его
	private bool IsExternalClick
	{
		// Returns false when neither the left nor the right button went down this frame, or when
		// the middle button did. Presses inside the open list or on the toggle button are not
		// external either.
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
		// The check is skipped while the toggle button is not visible or the list is closed.
		if( !UIHelper.IsVisible( this.toggleBtn.button ) ) return;
		if( !Visible ) return; // если колонка скрыта, то нет смысла слушать события клавиатуры
		
		if( IsExternalClick ) ToggleVisible( false );
	}

	class TeamItemSearchRequest : SearchRequest5<PickUserModel>
	{
		public TeamItemSearchRequest( SimpleFilterViewImpl5 view, int orderId = 0 )
			: base( view, orderId )
		{
		}

		public override bool MatchFilter( PickUserModel item )
		{
			if( this.StringRequest == String.Empty )	return true;
			// Models built from a null user never match a non-empty search. Otherwise the text is
			// matched case-insensitively against the full name or the email.
			if (item.user == null) return false;
			return item.user.FullName.ToLower().Contains( this.StringRequest.ToLower() )
				|| item.user.EMail.ToLower().Contains( this.StringRequest.ToLower() );
		}
	}
}
