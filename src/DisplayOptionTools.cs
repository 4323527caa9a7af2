/*
 * Reports the display options registered in the CMS as a tool result for the assistant. It reads
 * the DisplayOptions configuration through the service locator, flattens each option to its id,
 * name and tag, and adds a usage tip for setting display options on ContentArea items.
 */
using System.ComponentModel;
using Talrinix.Optimizely.AIAssistant.Attributes;
using Talrinix.Optimizely.AIAssistant.Models;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace Talrinix.Optimizely.AIAssistant.Tools;

[McpServerToolType]
public static class DisplayOptionTools
{
    /// <summary>
    /// Get all registered display options
    /// </summary>
    [McpServerTool(Name = "GetAvailableDisplayOptions")]
    [Description(
        "Get all display options registered in Optimizely CMS. Returns display option IDs, titles, and tags. "
            + "Use this to find available display options when setting the 'displayOption' on ContentArea items.")]
    [ToolScope(ToolScope.Toolset, "UITools")]
    public static object GetAvailableDisplayOptions(RequestModel? context = null)
    {
        // Any exception while resolving or reading the options falls through to the catch block
        // and produces a zero-count result whose note gives the error.
        try
        {
            // Get DisplayOptions service
            var displayOptions = ServiceLocator.Current.GetInstance<Microsoft.Extensions.Options.IOptions<DisplayOptions>>();

            var options = displayOptions.Value
                .Select(d => new
                {
                    id = d.Id,
                    name = d.Name,
                    tag = d.Tag
                })
                .ToList();

            // The count and the list come from the same materialised list, so totalDisplayOptions
            // always equals the number of entries returned.
            return new
            {
                totalDisplayOptions = options.Count,
                displayOptions = options,
                usage = new
                {
                    tip = "Use the display option 'id' in the 'displayOption' field when updating ContentArea items",
                    example = "[{\"contentLink\":\"123\",\"displayOption\":\"wide\"}]"
                }
            };
        }
        catch (Exception ex)
        {
            return new
            {
                totalDisplayOptions = 0,
                displayOptions = Array.Empty<object>(),
                note = $"The display options could not be read: {ex.Message} Display options are configured in Startup.cs."
            };
        }
    }
}
