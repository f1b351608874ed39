/*
 * Helpers that build a plug-in context for one message and Target, store the given records through
 * the service, run a plug-in and read the stored rows back. For has to be called before Run, and
 * the same provider is returned so the assertions can inspect it.
 */
using System;
using System.Linq;
using Dataverse;
using Microsoft.Xrm.Sdk;

namespace TORLANOR.ZENVETO.Plugins.Tests
{
    /// <summary>
    /// One registered step through the stand-in: the records are stored, then the plug-in's own
    /// Execute runs with the Target and images.
    /// </summary>
    internal static class Step
    {
        public static ServiceProvider For(string message, Entity target, params Entity[] records)
        {
            var provider = new ServiceProvider();
            provider.Context.MessageName = message;
            provider.Context.PrimaryEntityName = target.LogicalName;
            provider.Context.InputParameters["Target"] = target;
            // Only these records are stored. The Target lives only in the input parameters, so any
            // related data the plug-in reads has to be among these records.
            foreach (var record in records)
                provider.Service.Create(record);
            return provider;
        }

        public static ServiceProvider Run<TPlugin>(this ServiceProvider provider, Entity preImage = null, Entity postImage = null) where TPlugin : IPlugin, new()
        {
            // Images are added only when passed, under the keys PreImage and PostImage.
            if (preImage != null)
                provider.Context.PreEntityImages["PreImage"] = preImage;
            if (postImage != null)
                provider.Context.PostEntityImages["PostImage"] = postImage;
            new TPlugin().Execute(provider);
            return provider;
        }

        public static Entity[] Rows(this ServiceProvider provider, string logicalName)
        {
            return provider.Service.Table(logicalName).Values.ToArray();
        }

        public static EntityReference Ref(string logicalName, Guid id)
        {
            return new EntityReference(logicalName, id);
        }
    }
}
