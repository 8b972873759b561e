using Renraro.ImporterCommon;

namespace Renraro.ImporterSupplierItems
{
    /// <summary>
    /// Represents the exception that is thrown when the xls/csv to import is badly formed,
    /// in particular the first column is not the Supplier Identifier feature
    /// </summary>
    public class PImportFirstColumnMustBeTheSupplierIdentifierFeature : PCommonColumnBaseException
    {
        /// <summary>
        /// Initializes a new instance of the PImportFirstColumnMustBeTheSupplierIdentifierFeature class
        /// </summary>
        /// <param name="message">Message to show to the end user</param>
        /// <param name="columnIndex">1-based index of the problematic column</param>
        public PImportFirstColumnMustBeTheSupplierIdentifierFeature(string message, int columnIndex) 
            : base(message, columnIndex) { }
    }

    /// <summary>
    /// Represents the exception that is thrown when the xls/csv to import is badly formed,
    /// in particular the second column is not the Supplier Key feature
    /// </summary>
    public class PImportSecondColumnMustBeTheSupplierKeyFeature : PCommonColumnBaseException
    {
        /// <summary>
        /// Initializes a new instance of the PImportSecondColumnMustBeTheSupplierKeyFeature class
        /// </summary>
        /// <param name="message">Message to show to the end user</param>
        /// <param name="columnIndex">1-based index of the problematic column</param>
        public PImportSecondColumnMustBeTheSupplierKeyFeature(string message, int columnIndex)
            : base(message, columnIndex) { }
    }

    /// <summary>
    /// Represents the exception that is thrown when the user is trying to set the Base value instead of a locale
    /// </summary>
    public class PImportCantImportDataToBaseValue : PCommonColumnBaseException
    {
        /// <summary>
        /// Initializes a new instance of the PImportCantImportDataToBaseValue class
        /// </summary>
        /// <param name="message">Message to show to the end user</param>
        /// <param name="columnIndex">1-based index of the problematic column</param>
        public PImportCantImportDataToBaseValue(string message, int columnIndex)
            : base(message, columnIndex) { }
    }

    /// <summary>
    /// Represents the exception that is thrown when the user tries to import supplier data 
    /// into a feature that is not exposed to suppliers
    /// </summary>
    public class PImportFeatureNotExposedToSuppliers : PCommonColumnBaseException
    {
        /// <summary>
        /// Initializes a new instance of the PImportFeatureNotExposedToSuppliers class
        /// </summary>
        /// <param name="message">Message to show to the end user</param>
        /// <param name="columnIndex">1-based index of the problematic column</param>
        public PImportFeatureNotExposedToSuppliers(string message, int columnIndex)
            : base(message, columnIndex) { }
    }
}
