/*
 * These classes are Newtonsoft.Json mappings for the post and media objects returned by the REST
 * endpoints. JsonProperty attributes map the snake_case JSON names onto the properties.
 * WPBaseModel carries the fields that posts and media share. Fields such as title, content and
 * excerpt arrive as objects with a "rendered" member, which RenderedStringValue wraps.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DradaVia.OvaGraphMobile
{
    public class WPBaseModel
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("guid")]
        public RenderedStringValue GUID { get; set; }

        [JsonProperty("title")]
        public RenderedStringValue Title { get; set; }

        [JsonProperty("link")]
        public string Link { get; set; }

        [JsonProperty("slug")]
        public string Slug { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("date")]
        public DateTime Date { get; set; }

        [JsonProperty("date_gmt")]
        public DateTime Date_GMT { get; set; }

        [JsonProperty("modified")]
        public DateTime Modified { get; set; }

        [JsonProperty("modified_gmt")]
        public DateTime Modified_GMT { get; set; }

        [JsonProperty("author")]
        public long AuthorId { get; set; }

        [JsonProperty("comment_status")]
        public string CommentStatus { get; set; }

        [JsonProperty("ping_status")]
        public string PingStatus { get; set; }
    }

    public class MediaSizeDescriptionModel
    {
        [JsonProperty("width")]
        public long Width { get; set; }

        [JsonProperty("height")]
        public long Height { get; set; }

        [JsonProperty("file")]
        public string Filename { get; set; }

        [JsonProperty("mime_type")]
        public string MimeType { get; set; }

        [JsonProperty("source_url")]
        public string SourceUrl { get; set; }
    }

    public class MediaDetailsModel
    {
        [JsonProperty("width")]
        public long Width { get; set; }

        [JsonProperty("height")]
        public long Height { get; set; }

        [JsonProperty("file")]
        public string Filename { get; set; }

        /// <summary>
        /// The keys are size names. FindMediaUrl looks up the "full" entry to get a URL.
        /// </summary>
        [JsonProperty("sizes")]
        public System.Collections.Generic.Dictionary<string, MediaSizeDescriptionModel> Sizes { get; set; }
    }

    public class MediaModel : WPBaseModel
    {
        [JsonProperty("media_details")]
        public MediaDetailsModel MediaDetails { get; set; }
    }


    public class PostModel : WPBaseModel
    {
        [JsonProperty("content")]
        public RenderedStringValue Content { get; set; }

        [JsonProperty("excerpt")]
        public RenderedStringValue Excerpt { get; set; }

        /// <summary>
        /// This is the id of the post's media item, which GetMediaAsync accepts as a string.
        /// </summary>
        [JsonProperty("featured_media")]
        public long FeaturedMediaId { get; set; }
    }

    public class RenderedStringValue
    {
        [JsonProperty("rendered")]
        public string Rendered { get; set; }

        public override string ToString()
        {
            return Rendered;
        }

        /// <summary>
        /// The conversion lets a wrapped value be used wherever a string is expected, and it yields
        /// Rendered, which may be null. A null RenderedStringValue cannot be converted, because
        /// calling ToString on it throws a NullReferenceException, so check for null first.
        /// </summary>
        public static implicit operator string(RenderedStringValue renderedValue) 
        {
            return renderedValue.ToString();
        }
    }
}
