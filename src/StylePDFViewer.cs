namespace Pelremex.Component.PDFViewer
{
    /// <summary>
    /// Option bar shown by <see cref="PelremexPDFViewer"/>.
    /// </summary>
    public enum StylePDFViewer
    {
        /// <summary>
        /// Controls laid over the top of the body, without a wrapper.
        /// </summary>
        Modern,
        /// <summary>
        /// One row with pagination on the left, zoom in the middle and the other actions on the right.
        /// </summary>
        Traditional
    }
}
