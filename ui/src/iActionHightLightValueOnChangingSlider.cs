/*
 * Marks the separator image at the current quality index and shows that quality level's name in an
 * optional label. It starts from the overall quality setting and then follows the int slider that
 * triggers act.
 */
using UnityEngine;
using aux;
using iGUI;

[RequireComponent(typeof(iGUIContainer))]
public class iActionHightLightValueOnChangingSlider : iGUIAction {

    public Texture2D normalSeparaotor;

    public Texture2D selectedSeparaotor;

    public iGUILabel valueLabel;

    public iGUIImage[] separators;

    /// <summary>
    /// -1 means that no separator is highlighted yet.
    /// </summary>
    int hightLightedIndex = -1;

    private void Start() {
        SetValue( ( int ) Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality );
    }

    public override void act( iGUIElement caller ) {
        iGUIIntHorizontalSlider slider = caller as iGUIIntHorizontalSlider;
        if( slider != null ) {
            var value = slider.value;
            SetValue( value );
        }
    }

    private void SetValue( int index ) {
        // An index outside the separators array is ignored, and the current highlight stays.
        if( index >= 0 && index < separators.Length ) {
            if( hightLightedIndex != -1 ) {
                separators[ hightLightedIndex ].image = normalSeparaotor;
            }

            if( valueLabel != null ) {
                valueLabel.label.text = QualitySettings.names[ index ];
            }

            hightLightedIndex = index;
            separators[ index ].image = selectedSeparaotor;
        }
    }
}
