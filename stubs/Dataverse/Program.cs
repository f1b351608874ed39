// Stands in for Dataverse: runs one plug-in step from a step file, as the platform would, and
// prints the Target after the step, the output parameters, every stored record and the trace.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Xrm.Sdk;

namespace Dataverse
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            using var document = JsonDocument.Parse(File.ReadAllText(args[0]));
            var step = document.RootElement;
            var provider = new ServiceProvider();
            var context = provider.Context;
            var service = provider.Service;

            context.MessageName = step.GetProperty("message").GetString();
            context.PrimaryEntityName = step.GetProperty("entity").GetString();
            if (step.TryGetProperty("depth", out var depth))
                context.Depth = depth.GetInt32();

            var target = step.TryGetProperty("target", out var targetJson) ? ReadEntity(context.PrimaryEntityName, targetJson, Guid.Empty) : null;
            if (target != null)
                // Delete hands the plug-in a reference, as Dataverse does.
                context.InputParameters["Target"] = context.MessageName == "Delete" ? (object)target.ToEntityReference() : target;
            if (step.TryGetProperty("preImage", out var preImage))
                context.PreEntityImages["PreImage"] = ReadEntity(context.PrimaryEntityName, preImage, target?.Id ?? Guid.Empty);
            if (step.TryGetProperty("postImage", out var postImage))
                context.PostEntityImages["PostImage"] = ReadEntity(context.PrimaryEntityName, postImage, target?.Id ?? Guid.Empty);
            foreach (var input in Properties(step, "inputs"))
                context.InputParameters[input.Name] = ReadValue(input.Value);

            foreach (var table in Properties(step, "records"))
                foreach (var row in table.Value.EnumerateArray())
                    service.Create(ReadEntity(table.Name, row, Guid.Empty));
            foreach (var entity in Properties(step, "optionSets"))
                foreach (var attribute in entity.Value.EnumerateObject())
                {
                    if (!service.OptionSets.TryGetValue(entity.Name, out var attributes))
                        service.OptionSets[entity.Name] = attributes = new Dictionary<string, Dictionary<int, string>>();
                    attributes[attribute.Name] = attribute.Value.EnumerateObject().ToDictionary(option => int.Parse(option.Name, CultureInfo.InvariantCulture), option => option.Value.GetString());
                }
            if (step.TryGetProperty("geocodes", out var geocodes))
                foreach (var row in geocodes.EnumerateArray())
                    service.Geocodes.Add((OrganizationService.AddressInputs.Select(name => row.TryGetProperty(name, out var part) ? part.GetString() : null).ToArray(),
                        row.GetProperty("Latitude").GetDouble(), row.GetProperty("Longitude").GetDouble()));

            // The plug-in is built with its parameterless constructor. Dataverse passes the step's
            // unsecure and secure configuration strings to a two-string constructor when the
            // plug-in has one.
            var plugin = (IPlugin)Activator.CreateInstance(Type.GetType(step.GetProperty("plugin").GetString(), true));
            // Only InvalidPluginExecutionException is caught, so any other exception ends the
            // process unhandled. Dataverse would still report an error and cancel the operation.
            try
            {
                plugin.Execute(provider);
            }
            catch (InvalidPluginExecutionException ex)
            {
                // What a user would see in the error dialog; the save is cancelled.
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            using var output = Console.OpenStandardOutput();
            using var writer = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            writer.WriteStartObject();
            writer.WritePropertyName("target");
            WriteValue(writer, context.InputParameters.Contains("Target") ? context.InputParameters["Target"] : null);
            writer.WriteStartObject("outputs");
            foreach (var parameter in context.OutputParameters)
            {
                writer.WritePropertyName(parameter.Key);
                WriteValue(writer, parameter.Value);
            }
            writer.WriteEndObject();
            writer.WriteStartObject("records");
            foreach (var table in service.Records)
            {
                writer.WriteStartArray(table.Key);
                foreach (var record in table.Value.Values)
                    WriteValue(writer, record);
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
            writer.WriteStartArray("trace");
            provider.Tracing.Lines.ForEach(writer.WriteStringValue);
            writer.WriteEndArray();
            writer.WriteEndObject();
            writer.Flush();
            Console.WriteLine();
            return 0;
        }

        private static JsonElement.ObjectEnumerator Properties(JsonElement step, string name)
        {
            return step.TryGetProperty(name, out var value) ? value.EnumerateObject() : default;
        }

        /// <summary>
        /// An entity is an object of attributes; "id" is its id, defaulting to the given one.
        /// </summary>
        private static Entity ReadEntity(string logicalName, JsonElement json, Guid id)
        {
            var entity = new Entity(logicalName, json.TryGetProperty("id", out var idJson) ? idJson.GetGuid() : id);
            foreach (var attribute in json.EnumerateObject().Where(attribute => attribute.Name != "id"))
                entity[attribute.Name] = ReadValue(attribute.Value);
            return entity;
        }

        /// <summary>
        /// A string, a number (a double), true/false, null, {"option": N}, {"ref": "LOGICALNAME",
        /// "id": "GUID", "name": "optional"} or {"date": "ISO 8601"} (UTC).
        /// </summary>
        private static object ReadValue(JsonElement json)
        {
            switch (json.ValueKind)
            {
                case JsonValueKind.String:
                    return json.GetString();
                // Every JSON number becomes a double, so a whole-number or decimal column holds a
                // double here rather than the int or decimal that Dataverse gives.
                case JsonValueKind.Number:
                    return json.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Object:
                    if (json.TryGetProperty("option", out var option))
                        return new OptionSetValue(option.GetInt32());
                    if (json.TryGetProperty("date", out var date))
                        return DateTime.Parse(date.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                    return new EntityReference(json.GetProperty("ref").GetString(), json.GetProperty("id").GetGuid())
                    {
                        Name = json.TryGetProperty("name", out var name) ? name.GetString() : null
                    };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Writes a value in the step file's own notation.
        /// </summary>
        private static void WriteValue(Utf8JsonWriter writer, object value)
        {
            switch (value)
            {
                case null:
                    writer.WriteNullValue();
                    break;
                case bool flag:
                    writer.WriteBooleanValue(flag);
                    break;
                case double number:
                    writer.WriteNumberValue(number);
                    break;
                case int number:
                    writer.WriteNumberValue(number);
                    break;
                case OptionSetValue option:
                    writer.WriteStartObject();
                    writer.WriteNumber("option", option.Value);
                    writer.WriteEndObject();
                    break;
                case DateTime date:
                    writer.WriteStartObject();
                    writer.WriteString("date", date.ToString("o", CultureInfo.InvariantCulture));
                    writer.WriteEndObject();
                    break;
                case EntityReference reference:
                    writer.WriteStartObject();
                    writer.WriteString("ref", reference.LogicalName);
                    writer.WriteString("id", reference.Id);
                    if (reference.Name != null)
                        writer.WriteString("name", reference.Name);
                    writer.WriteEndObject();
                    break;
                case Entity entity:
                    writer.WriteStartObject();
                    writer.WriteString("id", entity.Id);
                    foreach (var attribute in entity.Attributes.Where(attribute => attribute.Key != "id"))
                    {
                        writer.WritePropertyName(attribute.Key);
                        WriteValue(writer, attribute.Value);
                    }
                    writer.WriteEndObject();
                    break;
                default:
                    writer.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }
        }
    }
}
