/*
 * Measures a part or assembly and stores its three sizes as user parameters, and also reads and
 * writes a boolean flag in the user-defined property set. ApplyExtents checks the document type,
 * then gets sizes from TryComputeExtentsCm, which tries the sheet-metal flat pattern, then an
 * oriented box around a union of copied solid bodies, then the axis-aligned range box. Each size
 * is passed to WriteOrUpdateParameter under the name taken from the options. New parameters are
 * created from a "cm" expression and exposed as custom properties with formatting from the
 * options, while existing ones are rewritten only when their expression text differs.
 * DeleteAutoSizeParameters removes the same three option names, so both methods depend on those
 * names matching.
 */
using System;
using System.Globalization;
using Inventor;

namespace ToolsModule;

/// <summary>
/// Creates or updates user parameters on a part/assembly from the part's extents.
/// </summary>
internal static class AutoSizeService
{
    /// <summary>
    /// Property set name that IsActivated and SetActivated both look up; the lookup uses this exact
    /// text.
    /// </summary>
    private const string ActivatedPropertySet = "Inventor User Defined Properties";

    /// <summary>
    /// Writes X/Y/Z (cm-normalized) user parameters. When the document has sheet metal metadata,
    /// first tries (Sheet Metal) Flat Pattern Size(Width, Length) then (Part) Sheet Metal Thickness
    /// for parameter 3. Otherwise uses OBB extents (when enabled) then AABB fallback.
    /// </summary>
    internal static bool ApplyExtents(Document document, AutoSizeOptions options, Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(options);

        // Only parts and assemblies are measured; any other type returns false before anything is
        // computed, and GetUserParameters would throw for it anyway.
        if (document.DocumentType != DocumentTypeEnum.kPartDocumentObject
            && document.DocumentType != DocumentTypeEnum.kAssemblyDocumentObject)
        {
            return false;
        }

        // When every method fails or yields no nonzero size, nothing is written, so existing
        // parameters keep their old values.
        if (!TryComputeExtentsCm(document, options.UseOrientedBoundingBox, log, out double xCm, out double yCm, out double zCm))
        {
            return false;
        }

        // Parameters are written in X, Y, Z order; a blank name makes WriteOrUpdateParameter throw
        // after the earlier ones have already been written.
        Parameters userParamsOwner = GetUserParameters(document);
        WriteOrUpdateParameter(userParamsOwner, options.ParameterNameX, xCm, options, log);
        WriteOrUpdateParameter(userParamsOwner, options.ParameterNameY, yCm, options, log);
        WriteOrUpdateParameter(userParamsOwner, options.ParameterNameZ, zCm, options, log);
        return true;
    }

    /// <summary>
    /// Reads a boolean "activated" flag from the Inventor User Defined Properties set.
    /// Falls back to false when the property is missing or cannot be read.
    /// </summary>
    internal static bool IsActivated(Document document, string propertyName)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (string.IsNullOrWhiteSpace(propertyName))
        {
            return false;
        }

        try
        {
            // A missing set or property throws and lands in the catch; a stored value that is not
            // a bool, such as the text "True", also reads as false.
            object? value = document.PropertySets[ActivatedPropertySet][propertyName].Value;
            return value is bool boolValue && boolValue;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sets the boolean "activated" flag on the Inventor User Defined Properties set, creating
    /// the property if it does not already exist.
    /// </summary>
    internal static void SetActivated(Document document, string propertyName, bool value)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(propertyName);

        PropertySet customPropSet = document.PropertySets[ActivatedPropertySet];
        Property prop;
        try
        {
            // The indexer throws when the property is absent, which serves as the existence test;
            // the catch then adds it with the requested value.
            prop = customPropSet[propertyName];
        }
        catch
        {
            prop = customPropSet.Add(value, propertyName);
        }

        // Writes only when the stored value is not a bool or differs, so a property just added
        // with the same value is not written again.
        if (prop.Value is not bool current || current != value)
        {
            prop.Value = value;
        }
    }

    /// <summary>
    /// Removes the X/Y/Z auto-size user parameters from the document if they exist.
    /// </summary>
    internal static void DeleteAutoSizeParameters(Document document, AutoSizeOptions options)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(options);

        // Same type guard as ApplyExtents; other document types are ignored without error.
        if (document.DocumentType != DocumentTypeEnum.kPartDocumentObject
            && document.DocumentType != DocumentTypeEnum.kAssemblyDocumentObject)
        {
            return;
        }

        Parameters userParamsOwner = GetUserParameters(document);
        UserParameters userParams = userParamsOwner.UserParameters;

        DeleteParameterIfExists(userParams, options.ParameterNameX);
        DeleteParameterIfExists(userParams, options.ParameterNameY);
        DeleteParameterIfExists(userParams, options.ParameterNameZ);
    }

    private static void DeleteParameterIfExists(UserParameters userParams, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        try
        {
            // A missing name makes the indexer throw, and that exception is swallowed, as is any
            // failure from Delete itself.
            userParams[name].Delete();
        }
        catch
        {
            // Parameter not present -- nothing to delete.
        }
    }

    private static Parameters GetUserParameters(Document document)
    {
        // The null-forgiving casts hold because each arm matches the document type it was selected
        // by.
        return document.DocumentType switch
        {
            DocumentTypeEnum.kPartDocumentObject =>
                (document as PartDocument)!.ComponentDefinition.Parameters,
            DocumentTypeEnum.kAssemblyDocumentObject =>
                (document as AssemblyDocument)!.ComponentDefinition.Parameters,
            _ => throw new InvalidOperationException("Unsupported document type for AutoSize.")
        };
    }

    private static void WriteOrUpdateParameter(Parameters parameters, string name, double valueCm,
        AutoSizeOptions options, Action<string>? log = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        UserParameters userParams = parameters.UserParameters;
        UserParameter? param = null;
        bool isNew = false;

        try
        {
            // The indexer throws for an unknown name; the catch leaves param null so the next step
            // creates it.
            param = userParams[name];
        }
        catch
        {
            // Not present yet -- fall through to create.
        }

        // The expression is built with the invariant culture so the decimal separator is a period
        // in every locale, e.g. 12.5 gives "12.5 cm" and 3.1234567 gives "3.123457" followed by "
        // cm" (six decimals at most). The comparison below uses this exact text.
        string expr = valueCm.ToString("0.######", CultureInfo.InvariantCulture) + " cm";
        if (param is null)
        {
            // The expression states cm explicitly, so the value is read in cm while the parameter
            // keeps the document's default display length units.
            param = userParams.AddByExpression(
                name,
                expr,
                UnitsTypeEnum.kDefaultDisplayLengthUnits);
            isNew = true;
        }
        else if (!string.Equals(param.Expression, expr, StringComparison.Ordinal))
        {
            // Keep the parameter's value in sync with the latest measurement every run.
            try
            {
                // If the assignment throws, the old expression stays and nothing is logged.
                param.Expression = expr;
            }
            catch
            {
                // Some parameters may be locked; leave the existing value.
            }
        }

        // Format settings are applied only when the parameter is created, so changes made later to
        // an existing parameter's format survive further runs; existing ones only get
        // ExposedAsProperty set again.
        if (isNew)
        {
            try { param.ExposedAsProperty = true; } catch { }

            try
            {
                CustomPropertyFormat format = param.CustomPropertyFormat;

                // The property type is set first, then units, precision and display flags.
                try
                {
                    // Each format setting has its own try, so one failure is logged and the
                    // remaining settings are still attempted.
                    format.PropertyType = CustomPropertyTypeEnum.kTextPropertyType;
                }
                catch (Exception ex)
                {
                    log?.Invoke($"AutoSize: could not set PropertyType for '{name}': {ex.Message}");
                }

                // Blank or missing units in the options fall back to "mm".
                string unitsToken = string.IsNullOrWhiteSpace(options.ParameterFormatUnits)
                    ? "mm"
                    : options.ParameterFormatUnits;
                try
                {
                    format.set_Units(unitsToken);
                }
                catch (Exception ex)
                {
                    log?.Invoke($"AutoSize: could not set Units for '{name}': {ex.Message}");
                }

                try { format.Precision = MapPrecision(options.ParameterFormatPrecision); }
                catch (Exception ex) { log?.Invoke($"AutoSize: could not set Precision for '{name}': {ex.Message}"); }

                try { format.ShowUnitsString = options.ParameterFormatShowUnitsString; }
                catch (Exception ex) { log?.Invoke($"AutoSize: could not set ShowUnitsString for '{name}': {ex.Message}"); }

                try { format.ShowLeadingZeros = options.ParameterFormatShowLeadingZeros; }
                catch (Exception ex) { log?.Invoke($"AutoSize: could not set ShowLeadingZeros for '{name}': {ex.Message}"); }
                try { format.ShowTrailingZeros = options.ParameterFormatShowTrailingZeros; }
                catch (Exception ex) { log?.Invoke($"AutoSize: could not set ShowTrailingZeros for '{name}': {ex.Message}"); }
            }
            catch (Exception ex)
            {
                log?.Invoke($"AutoSize: could not access CustomPropertyFormat for '{name}': {ex.Message}");
            }
        }
        else
        {
            try { param.ExposedAsProperty = true; } catch { }
        }
    }

    /// <summary>
    /// The value is clamped before mapping: -2 becomes 0 (zero decimals) and 12 becomes 8, which
    /// the default arm maps to eight decimals.
    /// </summary>
    private static CustomPropertyPrecisionEnum MapPrecision(int decimals) => Math.Clamp(decimals, 0, 8) switch
    {
        0 => CustomPropertyPrecisionEnum.kZeroDecimalPlacePrecision,
        1 => CustomPropertyPrecisionEnum.kOneDecimalPlacePrecision,
        2 => CustomPropertyPrecisionEnum.kTwoDecimalPlacesPrecision,
        3 => CustomPropertyPrecisionEnum.kThreeDecimalPlacesPrecision,
        4 => CustomPropertyPrecisionEnum.kFourDecimalPlacesPrecision,
        5 => CustomPropertyPrecisionEnum.kFiveDecimalPlacesPrecision,
        6 => CustomPropertyPrecisionEnum.kSixDecimalPlacesPrecision,
        7 => CustomPropertyPrecisionEnum.kSevenDecimalPlacesPrecision,
        _ => CustomPropertyPrecisionEnum.kEightDecimalPlacesPrecision
    };

    /// <summary>
    /// Computes the X/Y/Z extents in cm: sheet-metal flat pattern first, then the oriented
    /// bounding box (when enabled), then the axis-aligned range box.
    /// </summary>
    private static bool TryComputeExtentsCm(Document document, bool useObb, Action<string>? log,
        out double xCm, out double yCm, out double zCm)
    {
        // Zeros are the failure result, and out parameters must be assigned before any return.
        xCm = yCm = zCm = 0.0;

        // Sheet-metal parts: prefer flat-pattern extents. X is the larger and Y the smaller of
        // the flat-pattern length/width; Z is the sheet thickness.
        if (document.DocumentType == DocumentTypeEnum.kPartDocumentObject
            && (document as PartDocument)?.ComponentDefinition is SheetMetalComponentDefinition smDef
            && smDef.HasFlatPattern)
        {
            try
            {
                FlatPattern fp = smDef.FlatPattern;
                double lenCm = fp.Length;
                double widthCm = fp.Width;
                double thickCm = smDef.Thickness.Value; // Inventor internal cm
                // X takes the larger and Y the smaller flat-pattern side: length 30 and width 50
                // give X 50 and Y 30.
                xCm = Math.Max(lenCm, widthCm);
                yCm = Math.Min(lenCm, widthCm);
                zCm = thickCm;
                // A zero X falls through to the later methods, which overwrite these values.
                if (xCm > 0)
                {
                    log?.Invoke("AutoSize: using sheet-metal flat pattern extents.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                log?.Invoke($"AutoSize flat-pattern read failed, falling back: {ex.Message}");
            }
        }

        // Oriented boxes are tried only for parts; assemblies go straight to the range box.
        if (useObb && document.DocumentType == DocumentTypeEnum.kPartDocumentObject)
        {
            try
            {
                if (TryComputeObbExtentsCm((document as PartDocument)!, out xCm, out yCm, out zCm))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                log?.Invoke($"AutoSize OBB failed, falling back to AABB: {ex.Message}");
            }
        }

        // Also reached when the oriented-box attempt returns false without throwing.
        return TryComputeAabbExtentsCm(document, out xCm, out yCm, out zCm);
    }

    private static bool TryComputeAabbExtentsCm(Document document, out double xCm, out double yCm, out double zCm)
    {
        xCm = yCm = zCm = 0.0;

        // The range box follows the model axes, so a rotated part measures larger here than with
        // the oriented box.
        Box? box = document.DocumentType == DocumentTypeEnum.kPartDocumentObject
            ? (document as PartDocument)!.ComponentDefinition.RangeBox
            : document.DocumentType == DocumentTypeEnum.kAssemblyDocumentObject
                ? (document as AssemblyDocument)!.ComponentDefinition.RangeBox
                : null;
        if (box is null)
        {
            return false;
        }

        // Abs keeps each size non-negative; unlike the other two methods, these sizes are not
        // sorted, so X, Y and Z follow the model axes.
        xCm = Math.Abs(box.MaxPoint.X - box.MinPoint.X);
        yCm = Math.Abs(box.MaxPoint.Y - box.MinPoint.Y);
        zCm = Math.Abs(box.MaxPoint.Z - box.MinPoint.Z);
        // Success needs only one nonzero axis, so a flat body with Z of 0 still counts.
        return xCm > 0 || yCm > 0 || zCm > 0;
    }

    private static bool TryComputeObbExtentsCm(PartDocument partDoc, out double xCm, out double yCm, out double zCm)
    {
        xCm = yCm = zCm = 0.0;

        // The document's parent is cast to the application to reach TransientBRep.
        Inventor.Application app = (Inventor.Application)partDoc.Parent;
        TransientBRep brep = app.TransientBRep;

        SurfaceBodies surfaceBodies = partDoc.ComponentDefinition.SurfaceBodies;
        if (surfaceBodies is null || surfaceBodies.Count == 0)
        {
            return false;
        }

        // Union all solid bodies so a combined OBB is computed across the whole part.
        SurfaceBody? working = null;
        try
        {
            foreach (SurfaceBody body in surfaceBodies)
            {
                // Non-solid bodies are skipped; if no body is solid, working stays null and the
                // method returns false.
                if (!body.IsSolid)
                {
                    continue;
                }

                // The union runs on transient copies, so the part's own bodies are not changed;
                // the first copy becomes working and each later copy is merged into it.
                SurfaceBody copy = brep.Copy(body);
                if (working is null)
                {
                    working = copy;
                }
                else
                {
                    brep.DoBoolean(working, copy, BooleanTypeEnum.kBooleanTypeUnion);
                }
            }

            if (working is null)
            {
                return false;
            }

            OrientedBox obb = working.OrientedMinimumRangeBox;
            // The lengths of the box's three direction vectors are used as its side lengths.
            double dirOne = obb.DirectionOne.Length;
            double dirTwo = obb.DirectionTwo.Length;
            double dirThree = obb.DirectionThree.Length;

            double[] dims = [dirOne, dirTwo, dirThree];
            // Sides 2, 10 and 5 sort to 2, 5, 10, giving X 10, Y 5 and Z 2.
            Array.Sort(dims); // smallest → largest
            xCm = dims[2];
            yCm = dims[1];
            zCm = dims[0];
            return xCm > 0;
        }
        catch
        {
            // Failures inside this block return false without logging, so the caller moves on to
            // the range box.
            return false;
        }
    }
}
