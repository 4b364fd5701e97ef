namespace amazon.lib
{
    /// <summary>
    /// Player properties of the camera link programs share through the notifier (keys of
    /// EvvirelPlayer.CustomProperties). They follow the ids of Notifier.protocol.PropertyId, so
    /// that both sets can travel in one property list.
    /// </summary>
    public enum EPropertyKey
    {
        METACAM_WINDOW_ID = 100,            // the application the player runs (vim.HostApp.Id)
        METACAM_MASK_REMOTE_MODIFIER = 101, // which camera moves other players may make, one bit each
        METACAM_SPEED_TURN = 102,
        METACAM_SPEED_ZOOM = 103,
        METACAM_SPEED_ROLL = 104,
        METACAM_INDEX = 105,
        METACAM_SUM_STEPS = 106,
    }
}
