/*
 * Submits an edit session with the plugin's shared credentials, through the given operation
 * service or, when none is passed, through PluginContext.Operations.
 */
using Resto.Front.Api;
using Resto.Front.Api.Editors;

namespace Plugin.EvbeNor.App.Extensions
{
    public static class EditSessionExtensions
    {
        public static ISubmittedEntities SubmitChanges(this IEditSession editSession, IOperationService operationService = null)
        {
            operationService = operationService ?? PluginContext.Operations;
            return operationService.SubmitChanges(PluginContext.Credentials, editSession);
        }
    }
}
