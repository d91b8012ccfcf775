/*
 * Returns the source URL of a media item's "full" size entry, or null when the model, its details
 * or the sizes dictionary is null, or no "full" key exists.
 */
namespace DradaVia.OvaGraphMobile
{
    public static class WordPressUtils
    {
        public static string FindMediaUrl(MediaModel mediaModel, int TargetWidth)
        {
            string retval = null;

            if (mediaModel != null && mediaModel.MediaDetails != null && mediaModel.MediaDetails.Sizes != null)
            {
                var sizeDict = mediaModel.MediaDetails.Sizes;

                if (sizeDict.ContainsKey("full"))
                {
                    retval = sizeDict["full"].SourceUrl;
                }
            }

            return retval;
        }
    }
}
