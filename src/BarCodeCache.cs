/*
 * Holds two process-wide static string-to-integer lookup tables, both null until assigned.
 */
using System.Collections.Generic;

namespace Kingdee.K3.BD.BarCode.App.Core
{
    internal class BarCodeCache
    {
        internal static Dictionary<string, int> CacheMaterialType;

        internal static Dictionary<string, int> CacheBarCodeType;
    }
}
