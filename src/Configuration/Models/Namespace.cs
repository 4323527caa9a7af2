// Option sub-models of the add-on's settings belong in this namespace; BuiltinCreateChatTools
// imports it, and the add-on has none of its own yet.
namespace Talrinix.Optimizely.AIAssistant.Configuration.Models
{
}
