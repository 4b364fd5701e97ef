/*
 * Extends the simple filter view: when its text field loses focus holding non-empty text, that
 * text is recorded as a FindObject search statistic.
 */
using vim;
using ui;
using ui.text;
using common;

public class ObjectsSearchImpl : SimpleFilterViewImpl
{
    protected override void Start()
    {
        base.Start();
        TextField.unFocusCallback += FieldWasUnfocusedHandler;
    }

    private void FieldWasUnfocusedHandler(TextControl field)
    {
        if (string.IsNullOrEmpty(field.Value))
            return;

        Statistics.AddStat(StatActionType.FindObject, "request", field.Value);
    }
}
