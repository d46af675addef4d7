/*
 * Holds a JSON Schema string for a standard business input form: an object that requires
 * productName and productDescription and also allows optional string fields for customer, pain,
 * price, channels and tone.
 */
namespace ZalvoTo.Plugins.Business;

internal static class BusinessSkillSchemas
{
    public const string StandardBusinessInput = """
{
  "type": "object",
  "required": ["productName", "productDescription"],
  "properties": {
    "productName": { "type": "string", "title": "Product or goal" },
    "productDescription": { "type": "string", "title": "Business note" },
    "targetCustomer": { "type": "string", "title": "Target customer" },
    "mainPain": { "type": "string", "title": "Main pain" },
    "price": { "type": "string", "title": "Price hypothesis" },
    "channels": { "type": "string", "title": "Channels" },
    "tone": { "type": "string", "title": "Tone" }
  }
}
""";
}
