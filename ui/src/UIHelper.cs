/*
 * Static helpers for Unity UI: input focus tracking and global input blocking, visibility checks
 * up the canvas chain, scroll positions as pixel offsets, mapping a screen point to a character
 * index in a Text, and finding or coloring links in strings. The focus history and the
 * input-blocking flag are static state shared by all callers. The link helpers share the regex
 * fields, and quoted file links are handled before the general patterns.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using iGUI;
using System.Text.RegularExpressions;

public static class UIHelper 
{
    public enum LinkTypeEnum { None = -1, Web, File }

    public sealed class Link
    {
        public readonly LinkTypeEnum linkType;
        public readonly int startIndex;
        public readonly int endIndex;
        public readonly string url;

        public Link(LinkTypeEnum type, int startIndex, int endIndex, string url)
        {
            this.linkType = type;
            this.startIndex = startIndex;
            this.endIndex = endIndex;
            this.url = url;
        }

        public override string ToString()
        {
            return string.Format("Hyperlink - type: {0}, indexes: {1} - {2}, url: {3}", linkType, startIndex, endIndex, url);
        }
    }


    private static int checkedFrameId = -1;
    private static bool _isSomeInputFieldFocusedLastTwoFrames;
    private static bool _isSomeInputFieldFocusedLastFrame;

    private static Regex hyperLinkRegex = new Regex(@"(?<!<\s*(?:color)\b[^<]*)(\b((http|https|file)://|www\.)[^ |^\n]+\b)",
                                                               RegexOptions.CultureInvariant);
    /// <summary>
    /// Web links only; the character class also ends a link at '&lt;', '&gt;' or a single quote.
    /// </summary>
    private static Regex urlRegex = new Regex(@"(?<hyperLink>\b((http|https)://|www\.)[^ |^\n|^<|^>|^']+\b)",
                                                               RegexOptions.CultureInvariant);
    private static Regex fileRegex = new Regex(@"(?<hyperLink>\b((file)://)[^ |^\n]+\b)",
                                                               RegexOptions.CultureInvariant);

    private static Regex fileInDoubleQuatesRegex = new Regex("\"file://.*?\"", RegexOptions.CultureInvariant);

    public static bool IsSomeInputFieldFocusedLastTwoFrames
    {
        get
        {
            // Advances only on the first read in a frame: the value sampled at the previous read
            // moves into the result, and current focus is sampled for later. If it is read at
            // frames 10 and 11, frame 11 returns focus as seen at frame 10; the first read ever
            // returns false.
            if (checkedFrameId != Time.frameCount)
            {
                _isSomeInputFieldFocusedLastTwoFrames = _isSomeInputFieldFocusedLastFrame;
                _isSomeInputFieldFocusedLastFrame = IsSomeInputFieldFocused;
                checkedFrameId = Time.frameCount;
            }
            return _isSomeInputFieldFocusedLastTwoFrames;
        }
    }

    public static bool IsSomeInputFieldFocused
    {
        get
        {
            return (EventSystem.current != null && EventSystem.current.IsInputFieldFocused);
        }
    }


/// <summary>
/// Visible means active and enabled up the canvas chain, not on screen: bounds, alpha and masks are
/// not checked. A transform that is not a RectTransform counts as not visible.
/// </summary>
public static bool IsVisible(this Transform transform)
    {
        if (transform == null || !(transform is RectTransform) || !transform.gameObject.activeInHierarchy)
        {
            return false;
        }

        Canvas canvas = transform.GetComponentInParent<Canvas>();
        return (canvas != null && IsVisible(canvas));
    }

    public static bool IsVisible(this UIBehaviour element)
    {
        if (!element.isActiveAndEnabled)
        {
            return false;
        }

        RectTransform rectTransform = element.transform as RectTransform;
        return IsVisible(rectTransform);
    }

    public static bool IsVisible(this Canvas canvas)
    {
        if (canvas == null)
        {
            return false;
        }

        if (!canvas.isActiveAndEnabled)
        {
            return false;
        }

        // Recurses through enclosing canvases up to a root canvas. A nested canvas is visible only
        // if each canvas above it is active and enabled, and it is not visible if no enclosing
        // canvas is found.
        return canvas.isRootCanvas || IsVisible(canvas.transform.parent.GetComponentInParent<Canvas>());
    }

    public static void SetPassive(this Button btn, bool value)
    { 
        btn.interactable = !value;
    }

    public static float HeightDifference(this ScrollRect scrollrect)
    {
        // Scrollable distance, never negative: content 500 high in a view 200 high gives 300.
        return Mathf.Max(scrollrect.content.rect.height - (scrollrect.transform as RectTransform).rect.height, 0);
    }

    // trying to avoid multiple call of get_transform
    public static float HeightDifference(this ScrollRect scrollrect, RectTransform scrollrectTransform)
    {
        return Mathf.Max(scrollrect.content.rect.height - scrollrectTransform.rect.height, 0);
    }

    public static float TopOffset(this ScrollRect scrollrect)
    {
        // verticalNormalizedPosition is 1 at the top and 0 at the bottom, so with 300 to scroll at
        // 0.25 the top offset is 225 and the bottom offset is 75.
        return HeightDifference(scrollrect) * (1f - scrollrect.verticalNormalizedPosition);
    }

    public static float BottomOffset(this ScrollRect scrollrect)
    {
        return HeightDifference(scrollrect) * scrollrect.verticalNormalizedPosition;
    }

    public static float BottomOffset(this ScrollRect scrollrect, RectTransform scrollrectTransform)
    {
        return HeightDifference(scrollrect, scrollrectTransform) * scrollrect.verticalNormalizedPosition;
    }

    public static void SetBottomOffset(this ScrollRect scrollrect, float bottomOffset)
    {
        SetBottomOffset(scrollrect, scrollrect.transform as RectTransform, bottomOffset);
    }

    public static void SetBottomOffset(this ScrollRect scrollrect, RectTransform scrollrectTransform, float bottomOffset)
    {
        float heightDiff = scrollrect.HeightDifference(scrollrectTransform);

        // Content that fits has nothing to scroll, so the division is skipped and the position is
        // pinned to 0.
        if (Mathf.Approximately(heightDiff, 0))
        {
            scrollrect.verticalNormalizedPosition = 0.0f;
        }
        else
        {
            // With 300 to scroll, an offset of 75 gives 0.25 and an offset of 400 clamps to 1.
            scrollrect.verticalNormalizedPosition = Mathf.Clamp01(bottomOffset / heightDiff);
        }
    }

    public static void SetTopOffset(this ScrollRect scrollrect, float topOffset)
    {
        SetTopOffset(scrollrect, scrollrect.transform as RectTransform, topOffset);
    }

    public static void SetTopOffset(this ScrollRect scrollrect, RectTransform scrollrectTransform, float topOffset)
    {
        float heightDiff = scrollrect.HeightDifference(scrollrectTransform);

        if (Mathf.Approximately(heightDiff, 0))
        {
            scrollrect.verticalNormalizedPosition = 0.0f;
        }
        else
        {
            // With 300 to scroll, a top offset of 225 gives 1 - 0.75 = 0.25.
            scrollrect.verticalNormalizedPosition = Mathf.Clamp01(1 - topOffset / heightDiff);
        }
    }

    //simple SetActive
    public static void setEnabled(this MaskableGraphic elem, bool enabled)
    {
        elem.gameObject.SetActive(enabled);
    }

    public static void setEnabled(this MonoBehaviour elem, bool enabled)
    {
        elem.gameObject.SetActive(enabled);
    }

    /// <summary>
    /// Get the closest character to the supplied world-space position within the Text.
    /// </summary>
    /// <param name="m_TextComponent"></param>
    /// <param name="screenPos">The position to compare against.</param>
    /// <returns>The index of the nearest character to the position.</returns>
    public static int GetCharacterIndexFromPosition(Text m_TextComponent, Vector2 screenPos)
    {
        Vector2 localPos;
        // A null camera maps the point as for a screen-space overlay canvas; localPos is relative
        // to the text's pivot.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(m_TextComponent.rectTransform, screenPos, null, out localPos);

        TextGenerator gen = m_TextComponent.cachedTextGenerator;

        if (gen.lineCount == 0)
            return 0;

        // Empty output gives index 0. A point above the text also gives 0, and a point below the
        // last line gives characterCountVisible, the end of the visible text.
        int line = GetUnclampedCharacterLineFromPosition(m_TextComponent, localPos, gen);

        if (line < 0)
            return 0;

        if (line >= gen.lineCount)
            return gen.characterCountVisible;

        int startCharIdx;
        {
            UILineInfo lastLine = gen.lines[line];
            startCharIdx = lastLine.startCharIdx;
        }

        // A line ends where the next one begins, so its range includes its trailing break; the
        // last line ends at characterCountVisible.
        int endCharIdx = GetLineEndPosition(gen, line);

        for (int i = startCharIdx; i < endCharIdx; i++)
        {
            if (i >= gen.characterCountVisible)
                break;

            UICharInfo charInfo = gen.characters[i];

            if(Mathf.Abs(charInfo.charWidth) > 10000 || charInfo.charWidth == 0)
                continue;

            // cursorPos and charWidth are in generator pixels; dividing by pixelsPerUnit converts
            // them to localPos units, so cursorPos.x 40 at pixelsPerUnit 2 becomes 20.
            Vector2 charPos = charInfo.cursorPos / m_TextComponent.pixelsPerUnit;


            // Returns the first character whose left half holds the point, which puts the caret
            // before it. For a character spanning 20 to 30, x 24 returns i (4 < 6), while x 27 (7
            // > 3) moves on to the next character.
            float distToCharStart = localPos.x - charPos.x;
            float distToCharEnd = charPos.x + charInfo.charWidth / m_TextComponent.pixelsPerUnit - localPos.x;
            if (distToCharStart < distToCharEnd)
                return i;
        }

        return endCharIdx;
    }

    private static int GetLineEndPosition(TextGenerator gen, int line)
    {
        line = Mathf.Max(line, 0);

        if (line + 1 < gen.lines.Count)
            return gen.lines[line + 1].startCharIdx;
        else
            return gen.characterCountVisible;
    }

    private static int GetUnclampedCharacterLineFromPosition(Text m_TextComponent, Vector2 pos, TextGenerator generator)
    {
        float yMax = m_TextComponent.rectTransform.rect.yMax;
        
        if (pos.y > yMax)
            return -1;

        int lineCount = generator.lineCount;
        for (int i = 0; i < lineCount; i++)
        {
            float lineHeight = generator.lines[i].height / m_TextComponent.pixelsPerUnit;

            if (pos.y <= yMax && pos.y > yMax - lineHeight)
            {
                return i;
            }

            yMax -= lineHeight;
        }

        return generator.lineCount;
    }

    private static bool _ignoreInput;
    private static EventSystem[] _eventSystems;

    public static bool IgnoreInput
    {
        get { return _ignoreInput; }
        set
        {
            // Setting the same value again changes nothing, and no search for EventSystems runs.
            if (_ignoreInput == value) return;
            _ignoreInput = value;
            // EventSystems are looked up once and cached. Systems created later are not toggled
            // until a cached one is destroyed, which makes the lookup run again.
            if (_eventSystems == null || System.Array.Exists(_eventSystems, es => es == null)) _eventSystems = GameObject.FindObjectsOfType<EventSystem>();
            foreach (var s in _eventSystems)
                s.enabled = !_ignoreInput;
            iGUIRoot.instance.ignoreInput = _ignoreInput;
        }
    }

    /// <summary>
    /// Adds quoted file links first, then unquoted file links, then web links, grouped by pattern
    /// rather than sorted by position; the same text can produce entries from more than one
    /// pattern. Returns null, not an empty list, for empty input or when nothing matches.
    /// </summary>
    public static IList<Link> GetHyperlinks(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return null;
        }

        List<Link> list = new List<Link>();
        MatchCollection matchesFileFull = fileInDoubleQuatesRegex.Matches(input);
        foreach (Match match in matchesFileFull)
        {
            if (!match.Success) continue;
            
            Link link = new Link(LinkTypeEnum.File, match.Index, match.Index + match.Length, match.Value);
            list.Add(link);
        }

        MatchCollection matchesFile = fileRegex.Matches(input);
        foreach (Match match in matchesFile)
        {
            if (!match.Success) continue;

            Link link = new Link(LinkTypeEnum.File, match.Index, match.Index + match.Length, match.Value);
            list.Add(link);
        }

        MatchCollection matches = urlRegex.Matches(input);
        foreach (Match match in matches)
        {
            if (!match.Success) continue;

            // The indexes still point at the original text, not at the rewritten url.
            string url = AddHttpToHyperlinks(match.Value);
            Link link = new Link(LinkTypeEnum.Web, match.Index, match.Index + match.Length, url);
            list.Add(link);
        }

        if (list.Count > 0 )
        {
            return list;
        }

        return null;
    }


    // add http to all strings with www. at the beginning without http
    private static string AddHttpToHyperlinks(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        return urlRegex.Replace(input, AddHttpMatchDelegate);
    }

    // Add a color tag around each URL.
    private static string ConvertURLsToHyperlinks(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        // if it has file url already
        {
            // Quoted file links are wrapped first. The hyperLinkRegex lookbehind then skips them
            // because they follow a color tag, so they are not wrapped twice.
            if (fileInDoubleQuatesRegex.IsMatch(input)) {
                input = fileInDoubleQuatesRegex.Replace(input, ConvertUrlsMatchDelegate);
            }
        }

        if (!hyperLinkRegex.IsMatch(input))
        {
            return input;
        }

        return hyperLinkRegex.Replace(input, ConvertUrlsMatchDelegate);
    }

    private static string AddHttpMatchDelegate(Match m)
    {
        return m.Value.StartsWith("www.")
                         ? string.Format("{0}{1}", "http://", m.Value)
                         : m.Value;
    }

    private static string ConvertUrlsMatchDelegate(Match m)
    {
        return string.Format("<color=blue>{0}</color>", m.Value);
    }
}
