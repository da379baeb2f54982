/*
 * Maps an export type name, read from the bound value's ToString, to a short display label for an
 * export format. Null or empty input gives an empty string. The raster type gets a localized label
 * from the application resources, and any name that is not listed is shown unchanged. Conversion
 * back is not supported.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ModularEngineer.Converter
{
    public class ExportTypeConverter : IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // ToString is checked before the switch, so an object whose text is empty is treated
            // the same as null.
            if (value == null || string.IsNullOrEmpty(value.ToString()))
            {
                return "";
            }
            string? typeValue = value.ToString();
            // Matching is exact and case-sensitive on the enum-style names; e.g. "eOutGlb" becomes
            // "GLB", but "eoutglb" falls to the default case and is shown as typed.
            switch (typeValue)
            {
                case "eOutGltf":
                    {
                        return "GLTF";
                    }
                case "eOutGlb":
                    {
                        return "GLB";
                    }
                case "eOut3dtile":
                    {
                        return "3DTiles";
                    }
                case "eOutObj":
                    {
                        return "OBJ";
                    }
                // The binary, ASCII and encrypted variants, and the Fbx6 variants further down,
                // each get a distinct label so the user can tell them apart.
                case "eOutFbxBinary":
                    {
                        return "FbxBinary";
                    }
                case "eOutS3MB":
                    {
                        return "S3MB(超图)";
                    }
                case "eOutSLPK":
                    {
                        return "SLPK(Arcgis)";
                    }
                case "eOutStl":
                    {
                        return "STL";
                    }
                case "eOutDae":
                    {
                        return "Collada";
                    }
                case "eOutFbxAscii":
                    {
                        return "FbxAscii";
                    }
                case "eOutFbxEncrypted":
                    {
                        return "FbxEncrypted";
                    }
                case "eOutFbx6Binary":
                    {
                        return "Fbx6Binary";
                    }
                case "eOutFbx6Ascii":
                    {
                        return "Fbx6Ascii";
                    }
                case "eOutFbx6Encrypted":
                    {
                        return "Fbx6Encrypted";
                    }
                case "eOutDxf":
                    {
                        return "DXF";
                    }
                case "eOutPnts":
                    {
                        return "PNTS";
                    }
                case "eOutC3d":
                    {
                        return "C3D";
                    }
                case "eOutMcd":
                    {
                        return "MCD";
                    }
                case "eOutGlm":
                    {
                        return "GLM";
                    }
                case "eOutOpt":
                    {
                        return "OPT";
                    }
                // The raster label reads the Language.RasterData resource so it follows the loaded
                // language; the built-in text is used when that resource is absent.
                case "Raster":
                    {
                        return Application.Current.TryFindResource("Language.RasterData") ?? "栅格数据";
                    }
                default:
                    // An unknown name passes through as is, so a newly added type shows its raw
                    // name instead of failing or showing nothing.
                    return typeValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
