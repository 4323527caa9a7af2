/*
 * Declares the sample site's page, block and media types. The add-on's converters follow their
 * attributes. [AllowedTypes] limits what a reference or area may point at. [AIIgnore] hides a
 * property. A property's nullability decides whether JSON null is accepted. AddSite hands this
 * assembly to AddCms.
 */
using System.ComponentModel.DataAnnotations;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using Talrinix.Optimizely.AIAssistant.Attributes;

namespace Talrinix.Optimizely.AIAssistant.Host.Models;

// The sample site's content model classes, as a CMS site defines them.

[ContentType(DisplayName = "Start page", Description = "The site's start page")]
[AvailableContentTypes(Include = [typeof(StandardPage), typeof(ArticlePage)])]
public class StartPage : PageData
{
    [CultureSpecific]
    [Display(Name = "Heading", Description = "The main heading")]
    public virtual string? Heading { get; set; }

    [CultureSpecific]
    [Display(Name = "Main body")]
    public virtual XhtmlString? MainBody { get; set; }

    /// <summary>
    /// ContentAreaConverter checks each item against these two types, so a page placed in this area
    /// is refused.
    /// </summary>
    [AllowedTypes(typeof(TeaserBlock), typeof(EditorialBlock))]
    [Display(Name = "Main content area")]
    public virtual ContentArea? MainContentArea { get; set; }
}

[ContentType(DisplayName = "Standard page", Description = "A plain page with a heading and a body")]
public class StandardPage : PageData
{
    [CultureSpecific]
    [Required]
    [Display(Name = "Heading")]
    [AIAssistant(AssistantInstructions = "Keep it under 60 characters.")]
    public virtual string? Heading { get; set; }

    [CultureSpecific]
    [Display(Name = "Main body")]
    public virtual XhtmlString? MainBody { get; set; }

    [Display(Name = "Main content area")]
    public virtual ContentArea? MainContentArea { get; set; }

    /// <summary>
    /// An ID of any other content type is refused on update, and an empty string clears the
    /// reference.
    /// </summary>
    [AllowedTypes(typeof(StandardPage), typeof(ArticlePage))]
    [Display(Name = "Related page")]
    public virtual ContentReference? RelatedPage { get; set; }

    /// <summary>
    /// A non-nullable bool, so PropertyConverter.Convert rejects JSON null here instead of storing
    /// false.
    /// </summary>
    [Display(Name = "Hide from navigation")]
    public virtual bool HideFromNavigation { get; set; }

    /// <summary>
    /// Convert throws for this property, and AIHelperService leaves it out of the content JSON it
    /// writes.
    /// </summary>
    [AIIgnore]
    public virtual string? InternalNote { get; set; }
}

[ContentType(DisplayName = "Article page", Description = "A news article")]
[AvailableContentTypes(Include = [typeof(ArticlePage)])]
public class ArticlePage : PageData
{
    [CultureSpecific]
    [Display(Name = "Heading")]
    public virtual string? Heading { get; set; }

    [CultureSpecific]
    [Display(Name = "Main body")]
    public virtual XhtmlString? MainBody { get; set; }

    /// <summary>
    /// DateTime? resolves to DateTimeConverter through its underlying type, and JSON null clears
    /// it.
    /// </summary>
    [Display(Name = "Published date")]
    public virtual DateTime? ArticleDate { get; set; }

    /// <summary>
    /// An int, so NumberConverter asks for a whole number, and null is refused.
    /// </summary>
    [Display(Name = "Reading time (minutes)")]
    public virtual int ReadingMinutes { get; set; }
}

[ContentType(DisplayName = "Teaser block", Description = "A heading, a text and a link")]
public class TeaserBlock : BlockData
{
    [CultureSpecific]
    [Display(Name = "Heading")]
    public virtual string? Heading { get; set; }

    [CultureSpecific]
    [Display(Name = "Text")]
    public virtual string? Text { get; set; }

    [Display(Name = "Link")]
    public virtual ContentReference? Link { get; set; }
}

[ContentType(DisplayName = "Editorial block", Description = "Free text")]
public class EditorialBlock : BlockData
{
    [CultureSpecific]
    [Display(Name = "Main body")]
    public virtual XhtmlString? MainBody { get; set; }
}

[ContentType(DisplayName = "Image file", Description = "An image in the media library")]
public class ImageFile : ImageData
{
    [CultureSpecific]
    [Display(Name = "Alternative text")]
    public virtual string? AltText { get; set; }

    [Display(Name = "Description")]
    public virtual string? Description { get; set; }
}
