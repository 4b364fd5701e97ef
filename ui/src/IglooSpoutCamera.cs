/*
 * Extends IglooCamera so that every camera in the ring shares its image through a
 * Spout2SenderCustomResolution component. Subclasses reach it through a lazily found singleton.
 * The sender is added in the addTextureServer hook and sized in renderTextureSizeSet.
 */
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using Spout;


public class IglooSpoutCamera : IglooCamera{		

	private static IglooSpoutCamera instance;

	public static IglooSpoutCamera Instance{
		get  {
			if (instance == null) {
				instance=FindObjectOfType<IglooSpoutCamera>();
			}
			return instance;
		}
	}

    public override void Start()
    {
        base.Start();
    }

    public override void addTextureServer(GameObject cameraObject)
    {

        if (cameraObject.GetComponent<Spout2SenderCustomResolution>() == null)
        {

            Debug.Log("Camera does not have Spout Component, adding one now");
            cameraObject.AddComponent<Spout2SenderCustomResolution>();
        }
    }
	
	public override void renderTextureSizeSet(int _Width, int _Height)
	{
		
        foreach(GameObject camera in cameras)
        {
            // The total width is split evenly across the cameras by integer division, so 6400 over
            // 5 cameras gives 1280 each; the height stays whole, and a new texture is built for
            // each camera.
            camera.GetComponent<Spout2SenderCustomResolution>().textureWidth = _Width / numberOfCameras;
            camera.GetComponent<Spout2SenderCustomResolution>().textureHeight = _Height;

            camera.GetComponent<Spout2SenderCustomResolution>().createCustomResolutionTexture();
        }

	}
}
