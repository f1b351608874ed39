/*
 * Builds a subscriber identifier for an account on Create or Update and sets it on the Target
 * entity. The identifier joins an account identifier and the identifier of the service location's
 * place with a hyphen. When the account has a parent account, the parent's identifier is used in
 * place of its own. Each source field is taken from the target when present, otherwise from the
 * PreImage. Errors are traced and not rethrown, so the save continues without a new identifier.
 */
using System;
using TORLANOR.ZENVETO.Plugins.Account.Models;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TORLANOR.ZENVETO.Plugins.Account
{
    // It is assumed that account creates will always come with a target. Actions might be taken related to a create (e.g. subscriber id).
    // On update of an account, actions may not be taken in the event that no target is passed.
    public class UpdateSubscriberId : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            // No system service is requested, so the place and parent lookups run with the calling
            // user's access.
            var crm = new CrmService(serviceProvider);

            try
            {
                ExecuteInternal(crm);
            }
            catch (Exception ex)
            {
                crm.Tracing.Trace("ERROR: {0} ({1}){2}",
                    ex.Message,
                    ex.GetType().ToString(),
                    ex.InnerException != null ? $". Inner Exception: {ex.InnerException.Message} ({ex.InnerException.GetType().ToString()})" : "");
            }
        }

        private void ExecuteInternal(CrmService crm)
        {
            if (!crm.Context.PrimaryEntityName.Equals("account"))
                return;

            switch (crm.Context.MessageName)
            {
                case "Create":
                case "Update":
                    UpdateSubscriberIdentifier(crm);
                    break;
            }
        }

        private void UpdateSubscriberIdentifier(CrmService crm)
        {
            if (crm.Context.InputParameters.Contains("Target") && crm.Context.InputParameters["Target"] is Entity)
            {
                var target = (Entity)crm.Context.InputParameters["Target"];
                // When no PreImage is registered, only the values in the target are used.
                var preImage = crm.Context.PreEntityImages.Contains("PreImage") ? crm.Context.PreEntityImages["PreImage"] : null;

                EntityReference place = GetValue<EntityReference>("torlanor_servicelocation", target, preImage);
                string subscriberId = null;

                // With no service location the identifier is set to null, which clears any earlier
                // value.
                if (place != null)
                {
                    string accountId = GetValue<string>("torlanor_accountidentifier", target, preImage);

                    var placeData = crm.Service.Retrieve("torlanor_place", place.Id, new ColumnSet("torlanor_placeidentifier"));
                    string placeId = placeData?.GetAttributeValue<string>("torlanor_placeidentifier");

                    EntityReference multipleDwelling = GetValue<EntityReference>("parentaccountid", target, preImage);

                    if (multipleDwelling != null)
                    {
                        var mduData = crm.Service.Retrieve("account", multipleDwelling.Id, new ColumnSet("torlanor_accountidentifier"));
                        string parentAccountId = mduData?.GetAttributeValue<string>("torlanor_accountidentifier");

                        // Example: parent identifier A100 and place identifier P7 give "A100-P7";
                        // a missing part becomes an empty string, so a place with no identifier
                        // gives "A100-".
                        subscriberId = $"{(parentAccountId ?? "")}-{(placeId ?? "")}";
                    }
                    else
                    {
                        subscriberId = $"{(accountId ?? "")}-{(placeId ?? "")}";
                    }
                }

                // Set on every Create or Update with an entity target, even when none of the
                // source fields changed.
                target["torlanor_subscriberidentifier"] = subscriberId;
            }
        }

        /// <summary>
        /// Returns the target's value whenever the attribute is present, even if that value is
        /// null, so a field cleared in this update overrides the image. If the target lacks the
        /// attribute and an image is given, the image's value is used, for example a parent account
        /// held only in the PreImage.
        /// </summary>
        private T GetValue<T>(string attributeName, Entity target, Entity image)
        {
            T value = target.GetAttributeValue<T>(attributeName);

            if (image == null)
                return value;

            return !target.Attributes.ContainsKey(attributeName) ? image.GetAttributeValue<T>(attributeName) : value;
        }
    }
}
