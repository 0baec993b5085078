namespace MRPlayer
{
    /// <summary>
    /// Reading direction kept in SourceInfo.mode; from DIRECTION_KEYJUMPF on only key frames are
    /// queued (AVISource.ThreadEntry).
    /// </summary>
    public enum DirectionMode
    {
        DIRECTION_KEYJUMPF = 4,
    }
}
