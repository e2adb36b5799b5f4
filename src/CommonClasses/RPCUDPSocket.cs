namespace RPCViewerDnDUtility.CommonClasses
{
    /// <summary>
    /// Mode values 0 to 2.
    /// </summary>
    internal enum arcList_mode
    {
        arc_none = 0,
        arc_read = 1,
        arc_write = 2
    }

    public enum ft_type
    {
        ft_upload,
        ft_download
    };
}
