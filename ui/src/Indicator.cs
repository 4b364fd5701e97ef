using UnityEngine;
using iGUI;

[RequireComponent (typeof(iGUIImage))]
public class Indicator : MonoBehaviour {
	private iGUIImage image;

	public Texture[] textures;
	private int currentIndex = -1;

	public float frequency = .5f; 

	void Awake()
	{
		currentIndex = 0;
		this.image = GetComponent<iGUIImage>();
		
		// Without an iGUIImage, Update never runs.
		this.enabled = this.image != null;
	}

	// Update is called once per frame
	void Update () {
		// The range is Length, so with textures a, b, c the indices 0, 1 and 2 appear in turn; at
		// frequency 0.5 the index changes every 2 seconds.
		int index = Mathf.FloorToInt (Mathf.Repeat (Time.time * frequency, textures.Length));
		if (currentIndex != index) {
			currentIndex = index;
			setTexture(currentIndex);
		}

	}

	private void setTexture(int index)
	{
		// Guards against an index past the end of the array.
		if (index < textures.Length) {
			this.image.image = textures [index];
		}
	}
}
