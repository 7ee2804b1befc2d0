namespace Pelremex.Component.PDFViewer
{
    /// <summary>
    /// Option bar shown by <see cref="PelremexPDFViewer"/>.
    /// </summary>
    public enum StylePDFViewer
    {
        /// <summary>
        /// A bar with download, a centred navigation and zoom group, full screen, rotation and pagination.
        /// </summary>
        Modern,
        /// <summary>
        /// One row with pagination on the left, zoom in the middle and the other actions on the right.
        /// </summary>
        Traditional
    }
}
