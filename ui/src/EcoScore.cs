/*
 * Downloads an eco score record as JSON from a URL, parses it into a private description object,
 * then fetches its thumbnail image as a texture. Setting EcoScoreUrl starts the download
 * coroutine, and clearing it drops the current record; a response that arrives after the URL has
 * changed again is discarded. Parsing reads a few string fields, splits a link out of the
 * description text and picks the first image's thumbnail. Visible reports true only when the flag
 * is set and a record has loaded.
 */
using System.Collections;
using UnityEngine;

public class EcoScore : MonoBehaviour
{
    private class EcoScoreDescription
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

    private EcoScoreDescription description;
    private bool visibled;
    private string requestedUrl;

    /// <summary>
    /// A non-empty value becomes the latest requested URL and starts a download, unless the loaded
    /// record's id equals that value. A null or empty value clears both the request and the record,
    /// so Visible becomes false.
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
    /// Compares with requestedUrl after the wait, so only the most recent request can replace the
    /// record. A JSON parse failure leaves description null, and the texture download starts only
    /// for a parsed record.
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
            }
            catch (UnityException exception)
            {
                description = null;
                DebugConsole.Log("Can't get url {0}. Exception: {1}", url, exception.Message);
            }
        }
    }

    /// <summary>
    /// Checks description again after the wait because it may have been cleared while the image was
    /// downloading; in that case the texture is not kept.
    /// </summary>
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
                    description.texture = www.texture;
            }
            catch (UnityException exception)
            {
                DebugConsole.Log("Can't get url {0}. Exception: {1}", url, exception.Message);
            }
        }
    }

    /// <summary>
    /// Requires the JSON root to be an object, and missing or non-string fields come back as empty
    /// strings. A LitJson parse error is logged together with the raw text and returns null.
    /// </summary>
    private EcoScoreDescription PareseURL(string data)
    {
        try
        {
            LitJson.JsonData jdata = LitJson.JsonMapper.ToObject(data);
            if (jdata == null || !jdata.IsObject)
                return null;
            EcoScoreDescription result = new EcoScoreDescription();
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
    /// Only the first element of the images array is used. Anything other than an object holding a
    /// string thumb gives an empty string. Replace swaps every occurrence of "https", not only the
    /// scheme prefix.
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
    /// JsonData is cast to IDictionary to test for the key before indexing. A null name or object,
    /// a missing key or a non-string value all give an empty string.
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
    /// Takes the text from the first "http" up to the next double quote as the link, and returns
    /// the text before the first '&lt;' as the description. For Text &lt;a
    /// href="httpX"&gt;more&lt;/a&gt;, the link is httpX and the result is "Text ". With no "http"
    /// or no closing quote, the value is returned whole and the link stays empty. With no '&lt;',
    /// the whole value is returned even though the link was set.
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
