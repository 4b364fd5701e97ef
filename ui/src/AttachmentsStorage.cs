/*
 * Keeps a lookup from each attachment comment to the marker that holds it. RefreshAttaches fills
 * it one marker at a time, and DeleteMarker or Clear empties it. ShowPDF uses the lookup to find
 * the owning marker, requests the attachment file through Marker.api and previews the file on
 * success.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;

public class AttachmentsStorage : MonoBehaviour
{
    public static AttachmentsStorage Instance { get { return aux.Singleton<AttachmentsStorage>.Instance; } }
    #region Fields

    private Dictionary<Marker.AttachmentComment, Marker> attach2marker = new Dictionary<Marker.AttachmentComment, Marker>();

    #endregion Fields

    #region Methods

    public List<Marker.AttachmentComment> GetAttaches()
    {
        return attach2marker.Keys.ToList();
    }

    public void RefreshAttaches(Marker marker)
    {
        var attaches = new List<Marker.AttachmentComment>();
        // Only AttachmentComment instances are recorded; entries already present for this marker
        // are overwritten, but none are removed here.
        foreach (var c in aux.TypeHelper.notNullComments(marker))
        {
            var a = c as Marker.AttachmentComment;
            if (null != a)
                attaches.Add(a);
        }

        attaches.ForEach(a => attach2marker[a] = marker);
    }

    public Marker GetMarker(Marker.AttachmentComment comment)
    {
        if (null == comment)
            return null;

        Marker m;
        if (attach2marker.TryGetValue(comment, out m))
            return m;

        return null;
    }

    public void ShowPDF(Marker.AttachmentComment comment, System.Action onFinish)
    {
        // onFinish runs whether or not the marker is found; when it is found, onFinish waits for
        // the request callback, which calls it after the optional preview.
        var marker = aux.Singleton<AttachmentsStorage>.Instance.GetMarker(comment);

        if (null != marker)
        {
            Marker.api.RequestAttachment(marker, comment, force_request: false, completeFunc: delegate(amazon.lib.ResultInfo res, string file_name)
            {
                if (res.IsOk)
                    aux.DocumentHelper.Preview(file_name);

                if (null != onFinish)
                    onFinish();
            }, force_check_attachment_max_size: true);
        }
        else
        {
            if (null != onFinish)
                onFinish();
        }
    }

    public void DeleteMarker(Marker marker)
    {
        // Keys are copied to a list first, because removing from the dictionary while enumerating
        // its Keys would throw.
        var keys2remove = attach2marker.Keys.Where(k => attach2marker[k] == marker).ToList();
        keys2remove.ForEach(k => attach2marker.Remove(k));
    }

    public void Clear()
    {
        attach2marker.Clear();
    }

    #endregion Methods
}
