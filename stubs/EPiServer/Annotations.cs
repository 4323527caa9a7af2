// Stand-in for the CMS: save actions, read-only marking, model attributes and compare conditions.
namespace EPiServer.DataAccess
{
    /// <summary>
    /// One main action (the low bits) combined with modifier flags.
    /// </summary>
    [Flags]
    public enum SaveAction
    {
        Default = 0,
        Publish = 1,
        Schedule = 2,
        Unpublish = 3,
        CheckOut = 4,
        ActionMask = 0xF,
        ForceNewVersion = 0x10,
        ForceCurrentVersion = 0x20,
        SkipValidation = 0x40,
        DelayedPublish = 0x80
    }
}

namespace EPiServer.Data.Entity
{
    public interface IReadOnly
    {
        bool IsReadOnly { get; }
    }
}

namespace EPiServer.DataAnnotations
{
    /// <summary>
    /// Describes a content type on the site's model class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ContentTypeAttribute : Attribute
    {
        public string? DisplayName { get; set; }

        public string? Description { get; set; }

        public string? GUID { get; set; }

        public bool AvailableInEditMode { get; set; } = true;
    }

    /// <summary>
    /// Limits the content types that may be created below content of this type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AvailableContentTypesAttribute : Attribute
    {
        public Type[] Include { get; set; } = [];

        public Type[] Exclude { get; set; } = [];
    }

    /// <summary>
    /// Limits the content types a ContentArea or ContentReference property may hold.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class AllowedTypesAttribute : Attribute
    {
        public AllowedTypesAttribute(params Type[] allowedTypes) => AllowedTypes = allowedTypes;

        public Type[] AllowedTypes { get; set; }
    }

    /// <summary>
    /// Marks a property whose value differs per language.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CultureSpecificAttribute : Attribute
    {
    }
}

namespace EPiServer.Filters
{
    public enum CompareCondition
    {
        Like
    }
}
