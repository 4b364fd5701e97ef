using System;
using UnityEngine;

/// <summary>
/// Sender Component.
/// 
/// Important: Please, attach this script to the camera that will render to the spout texture. 
/// Because of Unity's limitation, sender cannot share in the editor mode unless
/// the scene is being played since share handle cannot be created in the editor mode.
/// </summary>

namespace Spout
{
[System.Serializable]
[ExecuteInEditMode]
public class SpoutSender : MonoBehaviour {
	
	/// <summary>
	/// Texture to be shared to Spout's recievers.
	/// </summary>	
	public Texture texture;
	public string sharingName = "UnitySender"; // Unique name for texture sharing
	
	/// <summary>
    /// Texture formats that are supported for texture sharing.
    /// Note that several formats are converted in the dll for compatibility.
    /// </summary>
	public enum TextureFormat
    {
       /// <summary>
       /// Values are cast to int and passed to CreateSender, so they must keep the DXGI_FORMAT
       /// numbering.
       /// </summary>
       DXGI_FORMAT_R32G32B32A32_FLOAT = 2,
       DXGI_FORMAT_R10G10B10A2_UNORM = 24,
       DXGI_FORMAT_R8G8B8A8_UNORM = 28,
       DXGI_FORMAT_B8G8R8A8_UNORM = 87
    }
	public TextureFormat textureFormat = TextureFormat.DXGI_FORMAT_R8G8B8A8_UNORM;

	public bool debugConsole = false; // Open debug console

	private bool senderIsCreated = false;
	private Camera _cam;
	/// <summary>
	/// Never cleared here, so OnEnable never creates the sender directly and creation waits in
	/// _Update for the startup frames.
	/// </summary>
	private bool StartupDelay = true;

	private int _startUpFrameCount = 0;
	private int _startupFramesDelay = 3;
	
	/// <summary>
	/// With both counters at zero, one real creation attempt is made per enable, and OnEnable
	/// resets _attempts to allow another.
	/// </summary>
	private int _createAttempts = 0;
	private int _attempts = 0;
	
	private int _frameCounter = 0; // For editor updating reasons
	private int _editorUpdateFrameInterval = 10; // At how many frames to update the screenshot
	
	private void Awake() {

	}
	
	private void Start() {

	}
	
	/// <summary>
	/// OnEnable - creates a new sender using associated texture and sharing name.
	/// </summary>
	private void OnEnable() {

		if(debugConsole) {
			Spout.instance.initDebugConsole();
		}

		_startUpFrameCount = 0;
		_attempts = 0;

		if(!StartupDelay) {
			_CreateSender();
		}
	}
	
	private void OnDisable() {

		Debug.Log("SpoutSender.OnDisable");

		_CloseSender();
	}

//
// Main update called by Unity.
//

	private void Update() {

      	_Update();
    }

	/// <summary>
	/// Updates the sender texture by sending texture pointer to dll.
	/// </summary>
	private void _Update() {

		if(texture==null) {

			return;
		}

		if(senderIsCreated){
			Spout.instance.UpdateSender(sharingName, texture);
		} else {
			if(StartupDelay) {
				_startUpFrameCount++;
				// Frames 1 and 2 after enabling return here, and the third Update tries to create
				// the sender.
				if(_startUpFrameCount < _startupFramesDelay) {
					return;
				}
				if(_attempts>_createAttempts) {
					return;
				}
				_CreateSender();

			}
		}

	}

	private void OnDestroy() {

	}

//
// Sequential callbacks
//	

	private void _CreateSender() {
		
		if(texture==null) { 

			return; 
		}
		
		// These early returns come before _attempts is counted, so creation is retried each frame
		// until Spout is initialised and enabled.
		if(!Spout.isInit) { 

			return; 
		}
		if(!Spout.instance.enabled) { 

			return; 
		}

		if(!senderIsCreated) {
			
			Debug.Log("Sender is not created, creating one");

			senderIsCreated = Spout.instance.CreateSender(sharingName, texture, (int)textureFormat);
		}

		_attempts++;

		if(_attempts>_createAttempts) {
			Debug.LogWarning(string.Format("There are problems with creating the sender {0}. Please check your settings or restart Unity.", sharingName));
		}

		if(_cam!=null) {
			if(_cam.targetTexture==null || _cam.targetTexture!=texture) {

				Debug.LogWarning("Your Camera has no Target Texture or the texture that the Spout Sender uses is different!");
				if(texture!=null) {

					_cam.targetTexture = (RenderTexture)texture;
				}
			}
		}

		// Removing before adding keeps one subscription per handler when the sender is created
		// again.
		Spout.instance.OnSenderStopped -= OnSenderStoppedDelegate;
		Spout.instance.OnSenderStopped += OnSenderStoppedDelegate;
		
		Spout.instance.OnAllSendersStopped -= OnAllSendersStoppedDelegate;
		Spout.instance.OnAllSendersStopped += OnAllSendersStoppedDelegate;

		Spout.instance.OnEnabled -= _OnSpoutEnabled;
		Spout.instance.OnEnabled += _OnSpoutEnabled;
		
	}
	
	private void _OnSpoutEnabled() {
		if(enabled)  {
			
			// Toggling runs OnDisable then OnEnable, which closes the sender and resets the
			// counters so it is created again after the startup delay.
			enabled = !enabled;
			enabled = !enabled;
		}
	}
	
	/// <summary>
	/// Closes the sender and cleans up the texture.
	/// </summary>
	private void _CloseSender() {

		Debug.Log("SpoutSender._CloseSender:"+sharingName);
		
		// Spout is only called for a sender that was created, and the flag is cleared either way.
		if(senderIsCreated) {
			
			Spout.CloseSender(sharingName);
		}
		
		_CloseSenderCleanUpData();
	}

//
// Clean up and callbacks to stop updating
//
	
	private void OnSenderStoppedDelegate(System.Object sender, TextureShareEventArgs e) {

		// Only the flag is cleared. Once this enable's attempt is spent, the sender is not
		// recreated until the component is enabled again.
		if(e.sharingName==sharingName) {

			_CloseSenderCleanUpData();
		}
	}

	private void OnAllSendersStoppedDelegate() {

		_CloseSenderCleanUpData();
	}

	private void _CloseSenderCleanUpData() {

		senderIsCreated = false;
	}

} // end of class

} // end of namespace
