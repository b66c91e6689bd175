namespace FlashTool
{
    /// <summary>États visuels des badges de statut.</summary>
    public enum BadgeState
    {
        /// <summary>
        /// Visual states for status badges; Busy is separate from Neutral for operations in
        /// progress.
        /// </summary>
        Neutral,
        Ok,
        Warning,
        Error,
        Busy
    }
}
