/*
 * Exposes a team user's full name as nameStr, so users can fill name-based lists.
 */
using static ralveto.Project;
using ralveto;

public class UserNameWrapper : IGotName {

	public UserNameWrapper(TeamUser user) 
	{
		this.user = user;
	}

	public TeamUser user { get; private set; }

	public string nameStr 
	{
		get 
		{
			return user.FullName;
		}
	}
}
