/*
 * Second row view for a folder node: shows the circle when either flag holds and colors it by the
 * blue flag, so blue wins.
 */
using ui5;
using UnityEngine;
using UnityEngine.Assertions;
 
 public class DocumentFolderItemView2 : DocumentItemView2
 {
     [SerializeField]
     private ColorToggle5 circleColorToggle;
     [SerializeField]
     private GameObject notifCircle;
 
     public void Refresh(DocumentFolder model)
     {
         base.Refresh(model);
         notifCircle.gameObject.SetActive(model.ShowBlueCircle || model.ShowGreenCircle);
        circleColorToggle.SetState(model.ShowBlueCircle);
    }
}
