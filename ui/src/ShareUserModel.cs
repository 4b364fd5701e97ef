/*
 * Binds one shared-user row. The model holds a TeamUserWrapper, and each refresh pushes it into
 * its ShareUserView and rewires the view's three buttons to the handlers subscribed through the
 * model's events.
 */
using System; 

public class ShareUserModel : ViewModelBase<ShareUserView> 
{
    public bool expired;

    public TeamUserWrapper data;

    /// <summary>
    /// Handlers start as empty lambdas, so clicks can invoke them even when nobody has subscribed.
    /// </summary>
    private Action changeRightsHandler = () => { };
    private Action removeHandler = () => { };
    private Action infoHandler = () => { };

    public event Action HandleChangeRights
    {
        add { changeRightsHandler += value; }
        remove { changeRightsHandler -= value; }
    }

    public event Action HandleRemove
    {
        add { removeHandler += value; }
        remove { removeHandler -= value; }
    }

    public event Action HandleInfo
    {
        add { infoHandler += value; }
        remove { infoHandler -= value; }
    } 

    public ShareUserModel(TeamUserWrapper user)
    {
        Refresh(user);
    }

    public void Refresh(TeamUserWrapper user)
    {
        data = user;
        RefreshView();
    }

    protected override void RefreshView()
    {
    	if (View != null)
    	{  
    		// Clearing listeners first keeps each refresh from stacking another copy of the click
    		// handlers.
    		View.ResetEvents();
            View.Refresh(data);
            View.changeRightsBtn.onClick.AddListener(() => changeRightsHandler());
            View.removeBtn.onClick.AddListener(() => removeHandler());
            View.infoBtn.onClick.AddListener(() => infoHandler());
        }
    }
}
