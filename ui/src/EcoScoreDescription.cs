/*
 * Shows an eco score record in iGUI widgets: name, manufacturer, description text, two open-URL
 * actions and a thumbnail. Setting EcoScoreUrl downloads and parses the JSON record, fills the
 * labels and link targets through UpdateUI, then fetches the thumbnail into a new texture shown in
 * picture. Update sets the attached iGUIElement's enabled state every frame, based on the Visible
 * flag and whether a record exists. The JSON handling matches the EcoScore component: string
 * fields, a link cut out of the description and the first image's thumbnail.
 */
using System.Collections;
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUIElement))]
public class EcoScoreDescription : MonoBehaviour
{
    private class Description
    {
        public Texture texture;

        public string id = string.Empty;
        public string name = string.Empty;
        public string description = string.Empty;
        public string descriptionUrl = string.Empty;
        public string manufacturer = string.Empty;
        public string ecoURL = string.Empty;
        public string otherInfo = string.Empty;
        public string textureUrl = string.Empty;
    }

    private Description description;
    private bool visibled;
    private string requestedUrl;

    /// <summary>
    /// A request matching the loaded record's id is skipped. An empty value clears the record but
    /// leaves the last text in the widgets, since UpdateUI returns early without a record.
    /// </summary>
    public string EcoScoreUrl
    {
        set
        {
            if (!string.IsNullOrEmpty(value))
            {
                requestedUrl = value;
                if (description == null || value != description.id)
                    StartCoroutine(ProcessEcoScoreUrl(value));
            }
            else
            {
                requestedUrl = null;
                description = null;
            }
        }
    }

    public bool Visible
    {
        get
        {
            return visibled && description != null;
        }
        set
        {
            visibled = value;
        }
    }

    /// <summary>
    /// Fetched in Awake, and RequireComponent makes sure the element exists on this object.
    /// </summary>
    private iGUIElement holder;
    void Awake()
    {        
        holder = GetComponent<iGUIElement>();
    }

    /// <summary>
    /// Enables the element once it is visible and loaded, and disables it whenever it is not
    /// visible. While visible but still waiting for a record, the element keeps whatever state it
    /// already had.
    /// </summary>
    void Update()
    {
        if (visibled && description != null)
        {
            holder.setEnabled(visibled);
        }
        else if (!visibled)
        {
            holder.setEnabled(false);
        }
    }

    /// <summary>
    /// Assigned in the inspector, and UpdateUI and DownloadTexture write to them directly, so each
    /// one must be set.
    /// </summary>
    public iGUIImage picture;
    public iGUILabel ecoScoreName;
    public iGUILabel manufacturer;
    public iGUIOpenUrl2Action fullInfo;
    public iGUILabel descriptionText;
    public iGUIOpenUrl2Action fullDescription;

    /// <summary>
    /// Copies the text fields and both link targets into the widgets. It does nothing when no
    /// record is loaded, so a failed parse keeps the previous content on screen.
    /// </summary>
    private void UpdateUI()
    {
        if (description == null) return;

        ecoScoreName.label.text = description.name;
        manufacturer.label.text = description.manufacturer;
        descriptionText.label.text = description.description;

        fullInfo.url = description.ecoURL;
        fullDescription.url = description.descriptionUrl;
    }

    /// <summary>
    /// Drops stale responses by comparing with requestedUrl. UpdateUI runs right after parsing,
    /// before the thumbnail arrives, so the text appears first and the picture later.
    /// </summary>
    private IEnumerator ProcessEcoScoreUrl(string url)
    {
        using (WWW www = new WWW(url))
        {
            yield return www;
            if (url != requestedUrl)
                yield break;
            if (!string.IsNullOrEmpty(www.error))
            {
                DebugConsole.Log("Get URL error: {0} {1}", url, www.error);
                yield break;
            }
            try
            {
                description = PareseURL(www.text);
                if (description != null) StartCoroutine(DownloadTexture(description.textureUrl));
                UpdateUI();
            }
            catch (UnityException exception)
            {                
                description = null;                
                DebugConsole.Log("Can't get url {0}. Exception: {1}", url, exception.Message);
            }
        }
    }

    private IEnumerator DownloadTexture(string url)
    {
        if (description == null || string.IsNullOrEmpty(url)) yield break;
        using (WWW www = new WWW(url))
        {
            yield return www;
            if (!string.IsNullOrEmpty(www.error))
            {
                DebugConsole.Log("Get URL error: {0} {1}", url, www.error);
                yield break;
            }
            try
            {
                if (description != null)
                {
                    // LoadImageIntoTexture replaces both the size and the contents of this texture
                    // with the downloaded image, so the initial 2x2 size does not carry over.
                    Texture2D texture = new Texture2D(2, 2);
                    www.LoadImageIntoTexture(texture);
                    description.texture = texture;
                    picture.image = texture;
                }
            }
            catch (UnityException exception)
            {
                DebugConsole.Log("Can't get url {0}. Exception: {1}", url, exception.Message);
            }
        }
    }

    /// <summary>
    /// Missing or non-string fields become empty strings. Invalid JSON is logged with the raw text
    /// and returns null, which leaves the widgets unchanged.
    /// </summary>
    private Description PareseURL(string data)
    {
        try
        {
            LitJson.JsonData jdata = LitJson.JsonMapper.ToObject(data);
            if (jdata == null || !jdata.IsObject)
                return null;
            Description result = new Description();
            result.id = StringProperty("id", jdata);
            result.name = StringProperty("name", jdata);
            result.manufacturer = StringProperty("manufacturer_name", jdata);
            result.ecoURL = StringProperty("eco_url", jdata);
            result.description = DescriptionAnalizer(StringProperty("description", jdata), out result.descriptionUrl);
            result.textureUrl = ThumbUrl(jdata);
            return result;
        }
        catch (LitJson.JsonException exception)
        {

            DebugConsole.Log("Couldn't parse EcoScore Json: {0}\n\n Exception: {1}", data, exception);
            return null;
        }
    }

    /// <summary>
    /// Uses only the thumb of the first image. Every occurrence of "https" in it is replaced, not
    /// just the scheme.
    /// </summary>
    private static string ThumbUrl(LitJson.JsonData obj)
    {
        if (obj == null || !obj.IsObject || !((IDictionary)obj).Contains("images"))
            return string.Empty;
        LitJson.JsonData images = obj["images"];
        if (images == null || !images.IsArray || images.Count < 1)
            return string.Empty;
        LitJson.JsonData img = images[0];
        if (img == null || !img.IsObject)
            return string.Empty;
        string thumb = StringProperty("thumb", img);
        if (string.IsNullOrEmpty(thumb))
            return string.Empty;
        //HTTPS is replaced, because could be "unable to create SSL/TLS secure channel" on some devices
        return thumb.IndexOf("https") > -1 ? thumb.Replace("https", "http") : thumb;
    }

    /// <summary>
    /// Tests for the key through IDictionary before indexing; any absent or non-string value gives
    /// an empty string.
    /// </summary>
    private static string StringProperty(string name, LitJson.JsonData obj)
    {
        if (string.IsNullOrEmpty(name) || obj == null)
            return string.Empty;
        if (!obj.IsObject || !((IDictionary)obj).Contains(name))
            return string.Empty;
        LitJson.JsonData data = obj[name];
        if (data == null || !data.IsString)
            return string.Empty;
        return (string)data;
    }

    /// <summary>
    /// For a description of Text &lt;a href="httpX"&gt;more&lt;/a&gt;, fullDescription gets httpX
    /// and the label shows "Text ". Without a '&lt;', the whole text is shown even when a link was
    /// found.
    /// </summary>
    private static string DescriptionAnalizer(string value, out string url)
    {
        url = string.Empty;
        if (string.IsNullOrEmpty(value))
            return value;

        int start = -1;
        //Why do we need our own parser for including external links into the description?
        //Ideally we should use rich text markup tags but...
        //Currently we do that because we have no special multi-platform components that supports html-based rich text markup
        //Yeah, you are able yo use NGUI label, but you have no hand on settings text orientation for different platforms
        //it still uses wordwrap, not symbol wrap if I remember correctly
        start = value.IndexOf("http");
        if (start == -1) return value;

        int end = value.IndexOf('"', start);
        if (end == -1 || start == -1) return value;

        url = value.Substring(start, end - start);

        start = value.IndexOf("<");
        if (start == -1) return value;
        return value.Substring(0, start);
    }
}
