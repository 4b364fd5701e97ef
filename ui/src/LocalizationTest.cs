/*
 * Debug OnGUI panel with three buttons, each captioned with a localized language name, that switch
 * the current language. Two labels show the translations of test keys. The panel relies on Start
 * having fetched the localization singleton.
 */
using UnityEngine;
using Daltalia.Localization;

public sealed class LocalizationTest : MonoBehaviour {
		
		public Daltalia.Localization.Localization Localization { get; private set;}
		
		void Start ()
		{	
			Localization = aux.Singleton<LocalizationImpl>.Instance;	
		}


		
		void OnGUI () {
			
			if( GUI.Button(new Rect(100, 20,110,40), Localization.Localize("Russian")))
				Localization.SetCurrentLanguage("Russian");
			
			if(GUI.Button(new Rect(220, 20,110,40), Localization.Localize("Spanish")))
				Localization.SetCurrentLanguage("Spanish");
			
			if( GUI.Button(new Rect(340, 20,110,40), Localization.Localize("English")))
				Localization.SetCurrentLanguage("English");

			GUI.Label (new Rect(500,100,300,200), Localization.Localize("ButtonName"));
			GUI.Label (new Rect(100,100,300,200), Localization.Localize("TestText"));
			
		}

}
