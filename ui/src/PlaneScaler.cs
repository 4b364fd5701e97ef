/*
 * Scales this object's x and z to match a texture's aspect ratio, keeping the longer side at 1.
 */
using UnityEngine;

public class PlaneScaler : MonoBehaviour {
	
	public void UpdateAspectRatio(Vector2 _texWidthHeight)
	{
		float aspect = 0f;
		float sX=0f;
		float sY=0f;
		
		//landscape
		if(_texWidthHeight.x>=_texWidthHeight.y)
		{			
			aspect = _texWidthHeight.y/_texWidthHeight.x;
			sX = 1f;
			sY = aspect;
			this.transform.localScale = new Vector3(sX,1f,sY);		
		}
		else //portrait
		{			
			aspect = _texWidthHeight.x/_texWidthHeight.y;
			sY = 1f;
			sX = aspect;
			this.transform.localScale = new Vector3(sX,1f,sY);
		}					
	}
}
