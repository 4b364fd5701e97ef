/// <summary>
/// Handler delegate for pointer events, receiving the sender and pointer data.
/// </summary>
public delegate void PointerEventHandler(object sender, PointerEventArgs e);
