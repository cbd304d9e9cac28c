/*
 * Holds the header fields shared by every request, derives the Type header from the runtime class,
 * and checks that required fields are filled. The constructor sets MainType to the concrete
 * subclass, whose MainType attribute supplies the Type string. Validate walks the public
 * properties by reflection and reads each one's header or body field attribute. Overrides recorded
 * by SetOptional take precedence over the attribute's IsOptional flag. The date helpers convert
 * between DateTime? and compact digit-only timestamps.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.Planet.ThreeCXml.Messages;

[XmlRoot("Request")]
[Serializable]
public class Request
{
    private Type _mainType;

    /// <summary>
    /// Keyed by property name. Validate checks this dictionary before the attribute, so an override
    /// holds even though each attribute lookup yields a fresh attribute object.
    /// </summary>
    private readonly Dictionary<string, bool> _optionalOverrides = new Dictionary<string, bool>();

    [Three3CXmlHeaderField("Type")]
    public string MainTypeAsString { get; set; }

    [XmlIgnore]
    public Type MainType
    {
        get => _mainType;
        // value must carry a MainType attribute; without one, attribute is null and reading
        // MainType from it throws NullReferenceException.
        set
        {
            var attribute = value.GetCustomAttribute<MainTypeAttribute>();

            _mainType = value;
            MainTypeAsString = attribute.MainType;
        }
    }

    [Three3CXmlHeaderField("SequenceNumber")]
    public string SequenceNumber { get; set; }

    [Three3CXmlHeaderField("RequesterLocationId", IsOptional = true)]
    public string RequesterLocationId { get; set; }

    [Three3CXmlHeaderField("RequesterTransRefNum", IsOptional = true)]
    public string RequesterTransRefNum { get; set; }

    [Three3CXmlHeaderField("RequesterStationId", IsOptional = true)]
    public string RequesterStationId { get; set; }

    [Three3CXmlHeaderField("ValidationId", IsOptional = true)]
    public string ValidationId { get; set; }

    [Three3CXmlHeaderField("ValidationCode", IsOptional = true)]
    public string ValidationCode { get; set; }

    [Three3CXmlHeaderField("RequesterHardwareId", IsOptional = true)]
    public string RequesterHardwareId { get; set; }

    [Three3CXmlHeaderField("TransRepeat", IsOptional = true)]
    public string TransRepeat { get; set; }

    public Request()
    {
        // GetType returns the runtime subclass even inside this base constructor, so new
        // EftTerminalStatusRequest(...) gets the Type "EftTerminalStatus".
        MainType = GetType();
    }

    public void Validate()
    {
        var message = "";
        bool validated = true;

        // Stops at the first empty required field and throws with that field's name. GetProperties
        // returns properties in no fixed order, so when several fields are empty, which one is
        // reported can vary.
        foreach (var property in GetType().GetProperties())
        {
            var field = GetField(property);
            if (field == null)
            {
                var xmlAttribute = property.GetCustomAttribute<XmlIgnoreAttribute>();
                if (xmlAttribute == null)
                {
                    throw new ThreeCXmlMessageException("Property: " + property.Name + " is not a Three3CXmlField or XmlIgnore.");
                }

                continue;
            }

            if (!(_optionalOverrides.TryGetValue(property.Name, out var isOptional) ? isOptional : field.IsOptional))
            {
                var value = property.GetValue(this);
                // Only a null or empty ToString counts as unset. A required enum property such as
                // StatusType therefore always passes, because even its default value prints a name
                // or number.
                if (string.IsNullOrEmpty(value?.ToString()))
                {
                    var fieldName = "";
                    // fieldName stays empty unless the attribute is an XmlElementAttribute.
                    if (field is XmlElementAttribute)
                    {
                        fieldName = ((XmlElementAttribute)field).ElementName;
                    }

                    message = "Field: " + fieldName + " is not set on " + GetType().Name;
                    validated = false;
                }
            }

            if (!validated)
            {
                throw new ThreeCXmlMessageException(message);
            }
        }
    }

    /// <summary>
    /// Drops milliseconds, so a value parsed from a 17-character string comes back as 14
    /// characters.
    /// </summary>
    protected string DateTimeToString(DateTime? value)
    {
        if (value != null)
        {
            return value.Value.ToString("yyyyMMddHHmmss");
        }
        return null;
    }

    /// <summary>
    /// Accepts exactly 14 digits (to the second) or 17 (with milliseconds). Any other length,
    /// including empty, gives null, while a string of the right length with bad digits throws
    /// FormatException.
    /// </summary>
    protected DateTime? ParseDateTime(string timeStamp)
    {
        if (timeStamp == null)
        {
            return null;
        }

        if (timeStamp.Length == 14)
        {
            return DateTime.ParseExact(timeStamp, "yyyyMMddHHmmss", null);
        }

        if (timeStamp.Length == 17)
        {
            return DateTime.ParseExact(timeStamp, "yyyyMMddHHmmssfff", null);
        }

        return null;
    }

    private IThree3CXmlField GetField(PropertyInfo property)
    {
        IThree3CXmlField headerField = property.GetCustomAttribute<Three3CXmlHeaderFieldAttribute>();
        var field = headerField ?? property.GetCustomAttribute<Three3CXmlFieldAttribute>();

        return field;
    }

    /// <summary>
    /// Relaxes or enforces a field for Validate. The setting is kept on this instance and
    /// consulted by later calls to Validate.
    /// </summary>
    public void SetOptional(string propertyName, bool isOptional)
    {
        var property = GetType().GetProperty(propertyName);

        if (property == null)
        {
            throw new Exception("Property: " + propertyName + " not found, cant change IsOptional.");
        }

        var field = GetField(property);

        if (field != null)
        {
            field.IsOptional = isOptional;
            _optionalOverrides[propertyName] = isOptional;
        }
        else
        {
            throw new Exception("Property: " + propertyName + " is not a Three3CXmlField.");
        }
    }
}
