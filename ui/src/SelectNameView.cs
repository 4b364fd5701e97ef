/*
 * A text button that raises OnCickEvent when clicked and is positioned vertically by Repaint.
 */
using System;
using ui5;
using UnityEngine.UI;
using UnityEngine;

public class SelectNameView : ui5.TextButton5, IView5
{
    [SerializeField]
    private RectTransform rect;
    public bool reparentOnRecycle { get { return true; } }
    private Action _onCickEvent = delegate { };
    public event Action OnCickEvent{
        add{_onCickEvent += value;}
        remove{_onCickEvent -= value;}
    }
    private void Awake()
    {
        onClick.AddListener(HandleClick);
    }

    /// <summary>
    /// Drops all subscribers; SelectNameModel calls this before subscribing, so a recycled view
    /// stops calling its previous model.
    /// </summary>
    public void ResetEvents()
    {
        _onCickEvent = delegate { };
    }

    public void Repaint (float y)
    {
        // y counts downward, so y 40 places the view at -40.
        rect.anchoredPosition = new Vector2(0, -y);
    }

    private void HandleClick()
    {
        Debug.LogWarning("HandleClick");
        _onCickEvent();
    }
}
