/*
 * Resolves paths relative to the application's base directory and holds the relative paths of two
 * version 2 rule XML files that such resolution is meant for.
 */
using System;
using System.IO;

namespace MELDADEX.Central.PhysicalInventory.Extension.Helpers
{
    public static class RuleFiles
    {
        public const string ITEM_QUANTITY_V2 = @"Extensions\MELDADEX.Central.PhysicalInventory.Extension\RuleFiles\V2\ItemQuantity.xml";
        public const string INVENTORY_TRANSFER_LOG_V2 = @"Extensions\MELDADEX.Central.PhysicalInventory.Extension\RuleFiles\V2\InventoryTransferLog.xml";

        public static string ToResolvedFilePathString(this string str)
        {
            if (!Path.IsPathRooted(str))
            {
                // A relative path is joined onto the directory part of the base directory path; a
                // rooted path is returned unchanged.
                FileInfo fileInfo = new FileInfo(AppDomain.CurrentDomain.BaseDirectory);
                return Path.Combine(fileInfo.Directory.FullName, str);
            }
            return str;

        }
    }
}
