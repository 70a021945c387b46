// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's document files: the
// stand-in reads and writes its own plain XML format, one file per document, under the host's usual extensions
// (.ipt, .iam, .idw) so extension-based rules still work. README.md in this folder describes the format.
using System.Globalization;
using System.Xml.Linq;
using Inventor;

namespace StandInHost;

public static class SampleFormat
{
    private const string Header = " Stand-in host sample document (not a CAD file): see stubs/Host/README.md. ";

    public static string KindName(DocumentTypeEnum type) => type switch
    {
        DocumentTypeEnum.kPartDocumentObject => "Part",
        DocumentTypeEnum.kAssemblyDocumentObject => "Assembly",
        DocumentTypeEnum.kDrawingDocumentObject => "Drawing",
        _ => throw HostErrors.InvalidArgument($"The stand-in host has no {type} documents."),
    };

    internal static HostDocument Create(HostApplication application, DocumentTypeEnum type, string subType)
    {
        HostDocument document = type switch
        {
            DocumentTypeEnum.kPartDocumentObject => new HostPartDocument(application, subType),
            DocumentTypeEnum.kAssemblyDocumentObject => new HostAssemblyDocument(application, subType),
            DocumentTypeEnum.kDrawingDocumentObject => new HostDrawingDocument(application),
            _ => throw HostErrors.InvalidArgument($"The stand-in host has no {type} documents."),
        };
        // New documents get an empty load step, so nothing from any file is applied. The real
        // host's Documents.Add starts a new document from a template file.
        document.Load(() => { });
        return document;
    }

    /// <summary>Reads one document; documents it refers to are opened (not visibly) through the application.</summary>
    internal static HostDocument Read(HostApplication application, string fullFileName)
    {
        XElement root;
        try
        {
            root = XDocument.Load(fullFileName).Root ?? throw new FormatException("empty file");
        }
        catch (Exception exception) when (exception is System.Xml.XmlException or FormatException)
        {
            throw HostErrors.Failed($"{fullFileName} is not a stand-in sample document: {exception.Message}");
        }

        DocumentTypeEnum type = (string?)root.Attribute("kind") switch
        {
            "Part" => DocumentTypeEnum.kPartDocumentObject,
            "Assembly" => DocumentTypeEnum.kAssemblyDocumentObject,
            "Drawing" => DocumentTypeEnum.kDrawingDocumentObject,
            var kind => throw HostErrors.Failed($"{fullFileName}: unknown document kind '{kind}'."),
        };
        HostDocument document = type switch
        {
            DocumentTypeEnum.kPartDocumentObject => new HostPartDocument(application, (string?)root.Attribute("subType") ?? string.Empty),
            DocumentTypeEnum.kAssemblyDocumentObject => new HostAssemblyDocument(application, (string?)root.Attribute("subType") ?? string.Empty),
            _ => new HostDrawingDocument(application),
        };
        document.FullFileName = fullFileName;
        document.Load(() =>
        {
            document.InternalName = (string?)root.Attribute("internalName") ?? document.InternalName;
            XElement? units = root.Element("Units");
            document.Units.Load((string?)units?.Attribute("length"), (string?)units?.Attribute("mass"),
                (int?)units?.Attribute("lengthPrecision"), (int?)units?.Attribute("massPrecision"));
            ReadPropertySets(root, document.PropertySets);
            var partNumber = ((HostPropertySet)document.PropertySets[HostPropertySets.DesignTracking]).Find("Part Number")!;
            if (partNumber.ValueText.Length == 0)
            {
                // The host gives a new file's part number its file name.
                partNumber.Load(Path.GetFileNameWithoutExtension(fullFileName), null);
            }

            document.ReadBody(root, Path.GetDirectoryName(fullFileName)!);
        });
        return document;
    }

    internal static void Write(HostDocument document, string fullFileName)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(fullFileName))!;
        var root = new XElement("Document", new XAttribute("kind", KindName(document.DocumentType)));
        if (document.SubType.Length > 0)
        {
            root.Add(new XAttribute("subType", document.SubType));
        }

        root.Add(new XAttribute("internalName", document.InternalName));
        HostUnitsOfMeasure units = document.Units;
        root.Add(new XElement("Units", new XAttribute("length", units.LengthUnit.Symbol), new XAttribute("mass", units.MassUnit.Symbol),
            new XAttribute("lengthPrecision", units.LengthDisplayPrecision), new XAttribute("massPrecision", units.MassPrecision)));
        ((HostPropertySet)document.PropertySets[HostPropertySets.SummaryInformation]).Find("Last Saved By")!
            .Load(document.Application.GeneralOptions.UserName, null);
        WritePropertySets(root, document.PropertySets);
        document.WriteBody(root, folder);
        Directory.CreateDirectory(folder);
        var settings = new System.Xml.XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(false) };
        using var writer = System.Xml.XmlWriter.Create(fullFileName, settings);
        new XDocument(new XDeclaration("1.0", "utf-8", null), new XComment(Header), root).Save(writer);
    }

    /// <summary>The component definition an occurrence of this document uses.</summary>
    internal static ComponentDefinition DefinitionOf(HostDocument document) => document switch
    {
        HostPartDocument part => part.Definition,
        HostAssemblyDocument assembly => assembly.Definition,
        _ => throw HostErrors.InvalidArgument($"{document.DisplayName} cannot be placed in an assembly."),
    };

    internal static void ReadPropertySets(XElement parent, HostPropertySets sets)
    {
        foreach (XElement setElement in parent.Elements("PropertySet"))
        {
            string setName = (string?)setElement.Attribute("name") ?? throw HostErrors.Failed("A property set has no name.");
            HostPropertySet set = sets.Items.FirstOrDefault(s => s.Name == setName)
                ?? (HostPropertySet)sets.Add(setName, (object?)(string?)setElement.Attribute("internalName") ?? System.Reflection.Missing.Value);
            foreach (XElement propertyElement in setElement.Elements("Property"))
            {
                string name = (string?)propertyElement.Attribute("name") ?? throw HostErrors.Failed($"A property in '{setName}' has no name.");
                object value = ParseValue((string?)propertyElement.Attribute("type"), propertyElement.Value);
                HostProperty property = set.Find(name) ?? set.AddProperty(name, value, isStandard: false);
                property.Load(value, (string?)propertyElement.Attribute("expression"));
            }
        }
    }

    /// <summary>Writes every property with a value or an expression, and every custom property.</summary>
    internal static void WritePropertySets(XElement parent, HostPropertySets sets)
    {
        foreach (HostPropertySet set in sets.Items)
        {
            var setElement = new XElement("PropertySet", new XAttribute("name", set.Name));
            if (!set.IsStandard)
            {
                setElement.Add(new XAttribute("internalName", set.InternalName));
            }

            foreach (HostProperty property in set.Items)
            {
                object value = property.Value;
                string text = FormatValue(value, out string? type);
                if (property.IsStandard && text.Length == 0 && !property.HasExpression)
                {
                    continue;
                }

                var propertyElement = new XElement("Property", new XAttribute("name", property.Name), text);
                if (type != null)
                {
                    propertyElement.Add(new XAttribute("type", type));
                }

                if (property.StoredExpression != null)
                {
                    propertyElement.Add(new XAttribute("expression", property.StoredExpression));
                }

                setElement.Add(propertyElement);
            }

            if (setElement.HasElements || !set.IsStandard)
            {
                parent.Add(setElement);
            }
        }
    }

    internal static void ReadParameters(XElement parent, HostParameters parameters)
    {
        foreach (XElement element in parent.Elements("Parameter"))
        {
            string name = (string?)element.Attribute("name") ?? throw HostErrors.Failed("A parameter has no name.");
            var parameter = (HostParameter)parameters.UserParameters.AddByExpression(name, (string?)element.Attribute("expression") ?? "0",
                (string?)element.Attribute("units") ?? "kDefaultDisplayLengthUnits");
            HostCustomPropertyFormat format = parameter.Format;
            if ((string?)element.Attribute("formatUnits") is { } formatUnits)
            {
                format.set_Units(formatUnits);
            }

            format.Precision = (CustomPropertyPrecisionEnum)((int?)element.Attribute("precision") ?? (int)format.Precision);
            format.ShowUnitsString = (bool?)element.Attribute("showUnits") ?? format.ShowUnitsString;
            format.ShowTrailingZeros = (bool?)element.Attribute("showTrailingZeros") ?? format.ShowTrailingZeros;
            format.ShowLeadingZeros = (bool?)element.Attribute("showLeadingZeros") ?? format.ShowLeadingZeros;
            parameter.ExposedAsProperty = (bool?)element.Attribute("exposed") ?? false;
        }
    }

    internal static void WriteParameters(XElement parent, HostParameters parameters)
    {
        foreach (HostParameter parameter in parameters.Users.Items)
        {
            var element = new XElement("Parameter", new XAttribute("name", parameter.Name),
                new XAttribute("expression", parameter.Expression), new XAttribute("units", parameter.Units));
            if (parameter.ExposedAsProperty)
            {
                HostCustomPropertyFormat format = parameter.Format;
                element.Add(new XAttribute("exposed", true), new XAttribute("formatUnits", format.Units),
                    new XAttribute("precision", (int)format.Precision), new XAttribute("showUnits", format.ShowUnitsString),
                    new XAttribute("showTrailingZeros", format.ShowTrailingZeros), new XAttribute("showLeadingZeros", format.ShowLeadingZeros));
            }

            parent.Add(element);
        }
    }

    /// <summary>type: Text (default), Number, Integer, Boolean or Date (ISO 8601).</summary>
    internal static object ParseValue(string? type, string text) => type switch
    {
        null or "Text" => text,
        "Number" => double.Parse(text, CultureInfo.InvariantCulture),
        "Integer" => int.Parse(text, CultureInfo.InvariantCulture),
        "Boolean" => bool.Parse(text),
        "Date" => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        _ => throw HostErrors.Failed($"Unknown property type '{type}'."),
    };

    internal static string FormatValue(object value, out string? type)
    {
        switch (value)
        {
            case double or float or decimal:
                type = "Number";
                return Convert.ToDouble(value).ToString("R", CultureInfo.InvariantCulture);
            case int or short or long:
                type = "Integer";
                return Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture);
            case bool flag:
                type = "Boolean";
                return flag ? "true" : "false";
            case DateTime date:
                type = "Date";
                return date.ToString("o", CultureInfo.InvariantCulture);
            default:
                type = null;
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }

    /// <summary>A placement: matrix="16 numbers, row by row" or position="x y z" (cm, no rotation); identity when neither.</summary>
    internal static HostMatrix ReadMatrix(XElement element)
    {
        if ((string?)element.Attribute("matrix") is { } matrix)
        {
            return new HostMatrix(Numbers(matrix, 16));
        }

        if ((string?)element.Attribute("position") is { } position)
        {
            double[] xyz = Numbers(position, 3);
            return HostMatrix.FromTranslation(xyz[0], xyz[1], xyz[2]);
        }

        return new HostMatrix();
    }

    internal static void WriteMatrix(XElement element, Matrix matrix)
    {
        double[] cells = HostMatrix.Cells(matrix);
        var host = new HostMatrix(cells);
        var translationOnly = (HostMatrix)host.Copy();
        translationOnly.SetTranslation(new HostVector(), ResetRotation: false);
        if (translationOnly.IsIdentity)
        {
            element.Add(new XAttribute("position", string.Join(" ", new[] { cells[3], cells[7], cells[11] }.Select(Text))));
        }
        else
        {
            element.Add(new XAttribute("matrix", string.Join(" ", cells.Select(Text))));
        }
    }

    internal static double Number(XElement? element, string attribute, double fallback) =>
        element?.Attribute(attribute) is { } value ? double.Parse(value.Value, CultureInfo.InvariantCulture) : fallback;

    /// <summary>The path from the folder when the file lies in it or below, else the full path.</summary>
    internal static string RelativePath(string folder, string fullFileName)
    {
        if (fullFileName.Length == 0)
        {
            throw HostErrors.Failed("A referenced document has not been saved yet.");
        }

        string prefix = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return fullFileName.StartsWith(prefix, StringComparison.Ordinal) ? fullFileName.Substring(prefix.Length) : fullFileName;
    }

    private static double[] Numbers(string text, int count)
    {
        double[] numbers = text.Split(new[] { ' ', ',', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => double.Parse(part, CultureInfo.InvariantCulture)).ToArray();
        if (numbers.Length != count)
        {
            throw HostErrors.Failed($"Expected {count} numbers in '{text}'.");
        }

        return numbers;
    }

    private static string Text(double value) => value.ToString("R", CultureInfo.InvariantCulture);
}
