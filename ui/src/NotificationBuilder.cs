/*
 * Creates notification models from prefabs. Each builder clones a prefab, initializes the clone
 * for one kind of event and wraps it in a NotificationModel. It then wires the clone's click
 * callbacks to model.Close, so any click closes the notification. The camera-share builders differ
 * only in the state that picks the action element and in the status text.
 */
using UnityEngine;
using aux;
using amazon.lib.Notifier;

public class NotificationBuilder:MonoBehaviour
{
	public GameObject cameraShareUserElement;

	[SerializeField]
	private NewViewPointNotification viewpointNotification;

    public NotificationModel BuildRequestControlNotification(NetworkUser user) {
        
        CameraShareNotification cameraShareUserItem = GenerateCollUserElement();

        // HaveSentRequestToSwap selects the accept-swap action. A click then calls
        // OpCameraShare_SwapSlave for a user in the Slave state.
        cameraShareUserItem.Initialize (user, CameraShareNotification.StateEnum.HaveSentRequestToSwap, UserText.RequestingControl);

        NotificationModel model = new NotificationModel (cameraShareUserItem);
        cameraShareUserItem.OnWholeElementClick += model.Close;
        cameraShareUserItem.OnSelectorClick += model.Close;

        return model;
    }

	public NotificationModel BuildUserOnlineNotification(NetworkUser user) {
		
		CameraShareNotification cameraShareUserItem = GenerateCollUserElement();
		
		// The Free state makes the action send a join request to this user.
		cameraShareUserItem.Initialize (user, CameraShareNotification.StateEnum.Free, UserText.IsOnline);

        // This overwrites the main label with the full name again after Initialize.
        cameraShareUserItem.textLabel.Value = user.FirstName + ' ' + user.LastName;
        
		NotificationModel model = new NotificationModel (cameraShareUserItem);
		cameraShareUserItem.OnWholeElementClick += model.Close;
		cameraShareUserItem.OnSelectorClick += model.Close;

		return model;
	}

    public NotificationModel BuildUserStartedNewSessionNotification(NetworkUser user) {
		
        CameraShareNotification cameraShareUserItem = GenerateCollUserElement();

        // AnotherSessionUser makes the action join the session this user's master leads.
        cameraShareUserItem.Initialize (user, CameraShareNotification.StateEnum.AnotherSessionUser, UserText.StartedNewSession);

        cameraShareUserItem.textLabel.Value = user.FirstName + ' ' + user.LastName;

        NotificationModel model = new NotificationModel (cameraShareUserItem);
        cameraShareUserItem.OnWholeElementClick += model.Close;
        cameraShareUserItem.OnSelectorClick += model.Close;

        return model;
    }

    public NotificationModel BuildUserQuitSessionNotification(NetworkUser user) {
		
		CameraShareNotification cameraShareUserItem = GenerateCollUserElement();
		
		// StateEnum.Empty has no click action, so clicking only closes the notification.
		cameraShareUserItem.Initialize (user, CameraShareNotification.StateEnum.Empty, UserText.QuitTheSession);

        cameraShareUserItem.textLabel.Value = user.FirstName + ' ' + user.LastName;
        
		NotificationModel model = new NotificationModel (cameraShareUserItem);
		cameraShareUserItem.OnWholeElementClick += model.Close;
		cameraShareUserItem.OnSelectorClick += model.Close;

		return model;
	}    

    public NotificationModel BuildNewViewPointNotification(string name) {

		// The viewpoint prefab is a serialized component, so its GameObject is cloned and the
		// component is fetched from the copy.
		NewViewPointNotification viewpointItem = CreateItem<NewViewPointNotification>(viewpointNotification.gameObject);
		viewpointItem.SetText (name);
		
		NotificationModel model = new NotificationModel (viewpointItem);
		viewpointItem.wholeElementClicked += model.Close;
		viewpointItem.actionClicked += model.Close;
				
		return model;
	}

    private CameraShareNotification GenerateCollUserElement(){
		// Returns null when no camera-share prefab is assigned. The build methods use the result
		// directly.
		if (cameraShareUserElement == null)
			return null;		
		CameraShareNotification cameraShareUserItem = CreateItem<CameraShareNotification>(cameraShareUserElement);

		if (cameraShareUserItem == null)
			return null;

		return cameraShareUserItem;
		
	}

	private T CreateItem<T>(GameObject original) where T : Component{
	
		// Clones the prefab and returns its component of type T. The result is null if the clone
		// fails or has no such component.
		GameObject item = Instantiate(original) as GameObject;
		
		if(item == null) return null;
		
		return item.GetComponent<T>();
	}
}
