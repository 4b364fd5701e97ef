/*
 * On Start, sets the Element's title to "Version " followed by UserText.versionInfo formatted with
 * the short version and RevisionHolder.revisionN.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;
using ui.common;

[RequireComponent(typeof(Element))]
class Version : MonoBehaviour
{
    void Start()
    {
		var version = GetComponent<Element>();
        version.Title = ("Version " + VersionNumber);
    }

    private static string VersionNumber
    {
		get{
            return string.Format(UserText.versionInfo, UserText.versionShort, RevisionHolder.revisionN);
		}  
	}
}
