/*
 * Reads a supplier compound key from the first two columns of a DataRow, identifier first and key
 * second, turning any conversion failure into an import exception that names the cell.
 */
using System;
using System.Data;

using Renraro.CommonImportExport;
using Renraro.ImporterCommon;
using Renraro.Model.ImporterCommon;
using Renraro.Model.ImporterSupplierItems;

namespace Renraro.ImporterSupplierItems
{
    public class SupplierCompoundKeyHelper
    {
        public static SupplierCompoundKey GetSupplierCompoundKeyFromDataRow(DataRow dataRow, ICommonTypesConverter converter, int rowIndex)
        {
            // The reported column is one more than the DataRow index: column 0 is reported as 1,
            // column 1 as 2.
            string identifier = getAsString(dataRow[0], converter, 1, rowIndex);
            string key = getAsString(dataRow[1], converter, 2, rowIndex);
            return new SupplierCompoundKey(identifier, key);
        }

        private static string getAsString(object o, ICommonTypesConverter converter, int columnIndex, int rowIndex)
        {
            try
            {
                return TypeConversionUtil.ConvertCellValueToString(o, converter);
            }
            catch(Exception ex)
            {
                // Only the inner message is kept; the original exception is not attached.
                throw new PImportTypeFoundInDataTableNotSupported(ex.Message, new Cell(columnIndex, rowIndex));
            }
        }
    }
}
