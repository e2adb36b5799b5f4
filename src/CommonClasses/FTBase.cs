namespace RPCViewerDnDUtility.CommonClasses
{
    /// <summary>
    /// What every file-transfer part knows of its transfer: the parent folders of the source and
    /// the destination, and the direction.
    /// </summary>
    public class FTBase
    {
        protected string m_strSource_parent_path = string.Empty;
        protected string m_strDest_parent_path = string.Empty;
        protected ft_type m_nCommandType;
    }
}
