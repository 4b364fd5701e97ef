/*
 * Checks a remote update server for a newer build once the app leaves the initialization screen,
 * and offers that build through UpdaterMessageBox. Start subscribes to screen state changes.
 * StartTestFotUpdate sends a GET for the server's version XML and compares its versionId with the
 * local revision number. It then sends a second GET for the changelog since the local version and
 * turns the reply into rich text with GetMessage. webRequest does the blocking I/O on a
 * thread-pool thread and hands each result back through MainThreadActions, and OnAnswer acts on
 * the user's choice.
 */
using System;
using UnityEngine;
using System.Net;
using System.Threading;
using System.Xml;
using amazon.lib;
using System.IO;
using application.logic;
using vim;
using aux;
using ui.screens;
using ui.screens.gallery.mvc;
using collaboration;
using config;

public class Updater : MonoBehaviour
{
	const string keyLastSkipVersion = "keyLastSkipVersion";
	string installUrlFull
	{
		get{
			return HasEditor ? "https://update.vendor.example/v4/msi64" :"https://update.vendor.example/v4/viewer/build";
		}
	}
	string update_server
	{
		get{
			return HasEditor ? "https://update.vendor.example/v4/editor" : "https://update.vendor.example/v4/viewer";
		}
	}
	string changelogUrl
	{
		get{
			return HasEditor ? "https://update.vendor.example/v4/changelog/editor/" : "https://update.vendor.example/v4/changelog/viewer/" ;
		}
	}

	void Awake()
	{
	}

	void Start()
	{
		// A consolidated binary never registers the check, so no automatic update prompt appears.
		if (StartupSettings.IsBinaryConsolidated)
		{
			return;
		}

		Singleton<FeaturesController>.Instance.CurrentStateChanged+=((from, to)=>
		{
			// The handler runs on every screen change, but only a transition out of INITIALIZATiON
			// starts a check, and never inside the Unity editor; these automatic checks honor the
			// stored skip version.
			if(from == ScreensEnum.INITIALIZATiON)
			{
				try
				{
					if(!Application.isEditor)
					    StartTestFotUpdate(true);
				}
				catch(System.Exception e)
				{
					Debug.LogException(e);
				}
			}
		});
	}

	void OnAnswer(UpdaterMessageBox.Answer answer, int serverVersion)
	{
		switch (answer)
		{
		case UpdaterMessageBox.Answer.Skip:
			// The stored number is compared in StartTestFotUpdate: skipping 120 suppresses the
			// prompt for server version 120, but server version 121 prompts again.
			PlayerPrefs.SetInt(Updater.keyLastSkipVersion, serverVersion);
			break;

		case UpdaterMessageBox.Answer.Install:
			UnityHelpers.OpenURL(installUrlFull);
			break;

		case UpdaterMessageBox.Answer.Later: 
			break;
		}
	}
	
	/// <summary>
	/// Chooses between the editor and viewer endpoints for all three URL properties above.
	/// </summary>
	static bool HasEditor 
	{
		get{
			return amazon.lib.RevisionControl.IsEditorAvalable();
		}
	}
	
	string IniFilePath{
		get{
			return iniFileName;
		}
	}

	/// <summary>
	/// Only a revision that parses as a positive integer counts; "0", a negative number or
	/// non-numeric text yields -1, which makes StartTestFotUpdate stop before the changelog
	/// request.
	/// </summary>
	int GetCurrentVersion()
	{
		int current_version = -1;
		if (Int32.TryParse(RevisionHolder.revisionN, out current_version))
		{
			if (current_version > 0)
			{
				return current_version;
			}
		}
		return -1;
	}

	/// <summary>
	/// Any exception, from creating the request to reading the body, is swallowed and reported as a
	/// null answer, which callers treat the same as an empty response.
	/// </summary>
	void webRequest(string request, System.Action<string> answer)
	{
		ThreadPool.QueueUserWorkItem((_state)=>{
			HttpWebRequest webRequest;
			try
			{
				// Делаем запрос на сервер
				webRequest = WebRequest.Create(request) as HttpWebRequest;
				webRequest.Method = "GET";
				Web.FixMonoProxyBug(webRequest);
				using (var response = webRequest.GetResponse())
				{
					using (var stream_responce = response.GetResponseStream())
					{
						using (StreamReader reader = new StreamReader(stream_responce))
						{
							string responce_text = reader.ReadToEnd();
							// The answer is queued through MainThreadActions instead of being
							// invoked directly on the pool thread.
							MainThreadActions.Add(()=>{
								answer(responce_text);
							});
						}
					}
				}
			}
			catch
			{
				MainThreadActions.Add(()=>{
					answer(null);
				});
			}
		});
	}

	const string iniFileName = "update.ini";
	
	/// <summary>
	/// Passing useSkipVersion false ignores a previously skipped version, and showMsg enables the
	/// warnings for an unreachable server or an up-to-date install. serverVersion is captured by
	/// both nested callbacks.
	/// </summary>
	public void StartTestFotUpdate(bool useSkipVersion, bool showMsg = false)
	{
		bool gotValidServerVersion = false;
		int serverVersion = -1;

		webRequest(update_server, (string responce_text)=>{
			if(!string.IsNullOrEmpty(responce_text))
            {
                try
                {
    				XmlDocument xmlDoc = new XmlDocument();
    				// A null resolver keeps LoadXml from fetching external DTDs or entities named
    				// in the response.
    				xmlDoc.XmlResolver = null;
    				xmlDoc.LoadXml(responce_text);
    				
    				// A missing versionId node leaves node null, so the InnerText access throws
    				// and is logged, and the check ends as if the server were unreachable.
    				XmlNode node = xmlDoc.SelectSingleNode("installerInformation/versionId");
    				string version_id = node.InnerText;
    				if (Int32.TryParse(version_id, out serverVersion))
    				{
    					gotValidServerVersion = true;
    				}
                }
                catch(System.Exception e)
                {
                    Debug.LogError(e.ToString());
                }
			}

			if(!gotValidServerVersion)
			{
				if (showMsg)
				{
					Trace.Warning(UserText.CantConnectUpdateServer);
				}
				return;
			}

			int currentUserVersion = GetCurrentVersion();
			if (currentUserVersion < 0)
			{
				return;
			}

			// The changelog URL ends with the local revision, for example the base plus "118". An
			// empty or failed changelog response ends the check silently, even when the server is
			// newer.
			webRequest(changelogUrl + currentUserVersion, (string changelog_text) =>
			{
				if(!string.IsNullOrEmpty(changelog_text))
				{
                    try
                    {
    					XmlDocument xmlDoc = new XmlDocument();
    					xmlDoc.XmlResolver = null;
    					xmlDoc.LoadXml(changelog_text);
    					XmlNodeList nodes = xmlDoc.DocumentElement.ChildNodes;
    					
    					string message = GetMessage(nodes);
    					int skipver = useSkipVersion ? PlayerPrefs.GetInt(Updater.keyLastSkipVersion, -1) : -1;
    					// Worked case: local 118, server 121 and skip -1 show the box. With skip
    					// 121 the box stays hidden, and with showMsg the up-to-date warning
    					// appears instead. currentUserVersion >= 0 already holds after the earlier
    					// return.
    					if (currentUserVersion >= 0 && serverVersion > currentUserVersion)
    					{
    						if (skipver < 0 || skipver < serverVersion)
    						{
    							Singleton<UpdaterMessageBox>.Instance.Show((a)=>{OnAnswer(a, serverVersion);}, message);
    							return;
    						}
    					}
    				
    					if (showMsg)
    					{
    						Trace.Warning(UserText.YouAreOnTheLastestVersion);
    					}
                    }
                    catch(System.Exception e)
                    {
                        Debug.LogError(e.ToString());
                    }
				}
			});
		});
	}

	/// <summary>
	/// Walks each child of the changelog root and each of its children. It appends the version
	/// heading, the published date in the current localization culture, and the content with its
	/// markup rewritten into Unity rich-text tags. A date that DateTime.Parse rejects throws out to
	/// the caller's catch, so no prompt appears.
	/// </summary>
	string GetMessage(XmlNodeList nodes)
	{
		var l = Singleton<Daltalia.Localization.LocalizationImpl>.Instance;
		string message = string.Empty;
		for (int i = 0; i < nodes.Count; ++i)
		{
            XmlNodeList cl = nodes.Item(i).ChildNodes;
			for (int k = 0; k < cl.Count; k++)
			{
                XmlNode n = cl.Item(k);
				string value = n.InnerText;
				if (n.Name == "version")
				{
					message += "<size=15><color=black>Version : " + value + "</color></size>";
				}else if(n.Name == "published")
				{
					DateTime dt = DateTime.Parse(value);
                    message += dt.ToString(" (dd MMMM yyyy)", l.currentCulture);
				}else if(n.Name == "content")
				{
					value = value.Replace("</dd><dd>", "\n");
					value = value.Replace("&nbsp;", string.Empty);
					value = value.Replace("<b>", "<color=black>");
					value = value.Replace("</b>", "</color>");
					message += "\n" + value;
					// The three-newline separator is added only after a content node outside the
					// last entry, so entries without content get no separator.
					if (i != nodes.Count-1)
					{
						message += "\n\n\n";
					}
				}
			}
		}
		return message;
	}
}
