/*
 * Defines the exceptions the supplier-item importer raises. Each one builds on a common importer
 * base: a plain-message base, a row base, a cell-with-key base or a two-cell base. The row-level
 * exceptions append the text CellOutputHelper gives for the supplier compound key to their
 * message. They also keep that key in a public readonly field, so handlers can read it without
 * parsing text. The cell-level exceptions take either a Cell or a column and row index, and they
 * forward a key or pass null where no key applies.
 */
using System.Collections.Generic;

using Renraro.ImporterCommon;
using Renraro.ImporterSupplierItems;
using Renraro.Model;
using Renraro.Model.ImporterCommon;
using Renraro.Model.ImporterSupplierItems;

namespace Renraro.ImporterSupplierItems
{
    /// <summary>
    /// Shared base for errors that involve two cells, such as one compound key appearing in two
    /// places. The text passed up holds the caller's message, a CRLF, both cells and the key text,
    /// while the cells themselves go to the common two-cell base.
    /// </summary>
    public abstract class PSupplierTwoCellException : PCommonTwoCellBaseException
    {
        /// <summary>
        /// Kept apart from the formatted message so handlers can read the key directly instead of
        /// parsing the text.
        /// </summary>
        public readonly SupplierCompoundKey Key;
        
        /// <summary>
        /// string.Format renders each Cell through its ToString. For message "Duplicate", the
        /// result is "Duplicate", a line break, then "Cells X and Y. " followed by the key text.
        /// </summary>
        public PSupplierTwoCellException(string message, Cell cellX, Cell cellY, SupplierCompoundKey key)
            : base(string.Format("{0}\r\nCells {1} and {2}. {3}", message, cellX, cellY, CellOutputHelper.OutputStringIfKeyNotNull(key)), cellX, cellY)
        {
            Key = key;
        }
    }
    /// <summary>
    /// This exception and the ones through the license-limit exception carry only a message, with
    /// no row, cell or key, so callers must put any detail into the text itself.
    /// </summary>
    public class PImportNotAllowedWantedStatus : PCommonBaseException
    {
        public PImportNotAllowedWantedStatus(string message)
            : base(message)
        {
        }
    }
    public class PImportProductFeatureNotSet : PCommonBaseException
    {
        public PImportProductFeatureNotSet(string message)
            : base(message)
        {
        }
    }
    public class PImportCategoryFeatureNotSet : PCommonBaseException
    {
        public PImportCategoryFeatureNotSet(string message)
            : base(message)
        {
        }
    }
    public class PImportSupplierIdentifierFeatureNotSet : PCommonBaseException
    {
        public PImportSupplierIdentifierFeatureNotSet(string message)
            : base(message)
        {
        }
    }
    public class PImportSupplierKeyFeatureNotSet : PCommonBaseException
    {
        public PImportSupplierKeyFeatureNotSet(string message)
            : base(message)
        {
        }
    }
    public class PImportOrganizationUsersMayNotIgnoreMandatoryValuesCheckWhenImportingAndSubmitting : PCommonBaseException
    {
        public PImportOrganizationUsersMayNotIgnoreMandatoryValuesCheckWhenImportingAndSubmitting(string message)
            : base(message)
        {
        }
    }
    public class PSupplierIdentifierHasNoValueForOrganization : PCommonBaseException
    {
        public PSupplierIdentifierHasNoValueForOrganization(string message)
            : base(message)
        {
        }
    }
    public class PImportTooFewColumnHeaders : PCommonBaseException
    {
        public PImportTooFewColumnHeaders(string message)
            : base(message)
        {
        }
    }
    public class PImportNumberOfSupplierItemsInLicenseExceeded : PCommonBaseException
    {
        public PImportNumberOfSupplierItemsInLicenseExceeded(string message)
            : base(message)
        {
        }
    }
    /// <summary>
    /// Row-level exception: a space and the key text are appended to the message, the row index
    /// goes to the common row base, and the key is kept in Key.
    /// </summary>
    public class PImportingToLockedRow: PCommonRowBaseException
    {
        public readonly SupplierCompoundKey Key;
        public PImportingToLockedRow(string message, int rowIndex,
            SupplierCompoundKey key)
            : base(message + " " + CellOutputHelper.OutputStringIfKeyNotNull(key), rowIndex)
        {
            Key = key;
        }
    }
    /// <summary>
    /// Same shape as PImportingToLockedRow: message plus key text, row index to the base, key kept
    /// in Key.
    /// </summary>
    public class PImportOrganizationUserNotAllowedToCreateNewItems : PCommonRowBaseException
    {
        public readonly SupplierCompoundKey Key;
        public PImportOrganizationUserNotAllowedToCreateNewItems(string message, int rowIndex, 
            SupplierCompoundKey key)
            : base(message + " " + CellOutputHelper.OutputStringIfKeyNotNull(key), rowIndex)
        {
            Key = key;
        }
    }
    /// <summary>
    /// Passes the key straight through to the cell-key base, unlike the empty-value exceptions
    /// below, which report only a position.
    /// </summary>
    public class PImportUserCantImportToLanguageUserHasNoAccessTo : PCommonCellKeyBaseException
    {
        public PImportUserCantImportToLanguageUserHasNoAccessTo(string message, Cell cell, SupplierCompoundKey key)
            : base(message, cell, key)
        {
        }
    }
    /// <summary>
    /// Both constructors pass a null key to the base, one from a column and row index pair, the
    /// other from a ready Cell.
    /// </summary>
    public class PImportSupplierIdentifierEmpty : PCommonCellKeyBaseException
    {
        public PImportSupplierIdentifierEmpty(string message, int columnIndex, int rowIndex)
            : base(message, columnIndex, rowIndex, null)
        {
        }

        public PImportSupplierIdentifierEmpty(string message, Cell cell)
            : base(message, cell, null)
        {
        }
    }
    /// <summary>
    /// Mirrors PImportSupplierIdentifierEmpty, but for the key column, again with a null key.
    /// </summary>
    public class PImportSupplierKeyEmpty : PCommonCellKeyBaseException
    {
        public PImportSupplierKeyEmpty(string message, int columnIndex, int rowIndex)
            : base(message, columnIndex, rowIndex, null)
        {
        }

        public PImportSupplierKeyEmpty(string message, Cell cell)
            : base(message, cell, null)
        {
        }
    }
    /// <summary>
    /// Like the empty-cell exceptions, this one and the next two report only a Cell and give the
    /// base a null key.
    /// </summary>
    public class PImportSupplierIdentifierMayNotHoldDeleteValues : PCommonCellKeyBaseException
    {
        public PImportSupplierIdentifierMayNotHoldDeleteValues(string message, Cell cell)
            : base(message, cell, null)
        {
        }
    }
    public class PSupplierImportPathMayNotBeSpecified : PCommonCellKeyBaseException
    {
        public PSupplierImportPathMayNotBeSpecified(string message, Cell cell)
            : base(message, cell, null)
        {
        }
    }
    public class PImportSupplierKeyMayNotHoldDeleteValues : PCommonCellKeyBaseException
    {
        public PImportSupplierKeyMayNotHoldDeleteValues(string message, Cell cell)
            : base(message, cell, null)
        {
        }
    }
    /// <summary>
    /// Uses the two-cell base so that both cells holding the same compound key, and the key itself,
    /// are reported in one exception.
    /// </summary>
    public class PImportSupplierCompoundKeysAreNotUnique : PSupplierTwoCellException
    {
        public PImportSupplierCompoundKeysAreNotUnique(string message, Cell cellX, Cell cellY, SupplierCompoundKey key)
            : base(message, cellX, cellY, key)
        {
        }
    }
    /// <summary>
    /// Unlike the empty-value exceptions, this one and the next carry the compound key read from
    /// the row, given in either column/row or Cell form.
    /// </summary>
    public class PImportUnknownSupplierIdentifier : PCommonCellKeyBaseException
    {
        public PImportUnknownSupplierIdentifier(string message, int columnIndex, int rowIndex, SupplierCompoundKey key)
            : base(message, columnIndex, rowIndex, key)
        {
        }

        public PImportUnknownSupplierIdentifier(string message, Cell cell, SupplierCompoundKey key)
            : base(message, cell, key)
        {
        }
    }
    public class PImportCantImportToOtherOrganizationThanUsersOwn : PCommonCellKeyBaseException
    {
        public PImportCantImportToOtherOrganizationThanUsersOwn(string message, int columnIndex, int rowIndex, SupplierCompoundKey key)
            : base(message, columnIndex, rowIndex, key)
        {
        }

        public PImportCantImportToOtherOrganizationThanUsersOwn(string message, Cell cell, SupplierCompoundKey key)
            : base(message, cell, key)
        {
        }
    }
    /// <summary>
    /// Besides the key, it records which feature is missing and for which languages, so handlers
    /// can report them without reading the message.
    /// </summary>
    public class PImportMandatoryValueIsMissing : PCommonRowBaseException
    {
        public readonly string FeatureName;
        public readonly List<string> Languages;
        public readonly SupplierCompoundKey Key;
        public PImportMandatoryValueIsMissing(string message, string featureName, 
            List<string> languages, int rowIndex, SupplierCompoundKey key)
            : base(message + " " + CellOutputHelper.OutputStringIfKeyNotNull(key), rowIndex)
        {
            FeatureName = featureName;
            // The languages list is copied, so later changes to the caller's list do not alter the
            // exception; a null list stays null rather than becoming empty.
            Languages = languages != null ? new List<string>(languages) : null;
            Key = key;
        }
    }

    /// <summary>
    /// Built on the plain-message base with no row or cell, so the abbreviation, supplier id and
    /// product key are available only through these fields.
    /// </summary>
    public class PImportMultipleProductsInDatabaseHavingSameKey : PCommonBaseException
    {
        public readonly string Abbreviation;
        public readonly int SupplierId;
        public readonly string ProductKey;
        public PImportMultipleProductsInDatabaseHavingSameKey(string message, 
            string abbreviation, int supplierId, string productKey)
            : base(message)
        {
            Abbreviation = abbreviation;
            SupplierId = supplierId;
            ProductKey = productKey;
        }
    }

    /// <summary>
    /// Reports the offending cell only; the key passed to the base is null.
    /// </summary>
    public class PImportCantImportToCategoryUserHasNoAccessTo : PCommonCellKeyBaseException
    {
        public PImportCantImportToCategoryUserHasNoAccessTo(string message, Cell cell)
            : base(message, cell, null)
        {
        }
    }

    /// <summary>
    /// As with the locked-row exception, the key text is appended to the message and the key is
    /// kept in Key.
    /// </summary>
    public class PImportSupplierCompoundKeyFoundOnMultipleStandardItems : PCommonRowBaseException
    {
        public readonly SupplierCompoundKey Key;
        public PImportSupplierCompoundKeyFoundOnMultipleStandardItems(string message, int rowIndex,
            SupplierCompoundKey key)
            : base(message + " " + CellOutputHelper.OutputStringIfKeyNotNull(key), rowIndex)
        {
            Key = key;
        }
    }

    /// <summary>
    /// Reports a match whose standard item is already linked to another supplier item. It carries
    /// the matching key, the standard item's id and value, and the id and key of the supplier item
    /// already linked.
    /// </summary>
    public class PImportFoundMatchingStandardItemLinkedToAnotherSupplierItem : PCommonRowBaseException
    {
        public readonly SupplierCompoundKey SupplierCompoundKeyMatching;
        public readonly int MatchingLinkedStandardItemId;
        public readonly string MatchingStandarItemValue;
        public readonly int MatchingLinkedSupplierItemId;
        public readonly SupplierCompoundKey SupplierCompoundKeyOnLinkedSupplierItem;
        public PImportFoundMatchingStandardItemLinkedToAnotherSupplierItem(
            string message, int rowIndex, SupplierCompoundKey supplierCompoundKeyMatching,
            int matchingLinkedStandardItemId, string matchingLinkedStandardItemValue,
            int alreadyLinkedSupplierItemId, SupplierCompoundKey supplierCompoundKeyOnAlreadyLinkedSupplierItem)
            : base(message + " " + CellOutputHelper.OutputStringIfKeyNotNull(supplierCompoundKeyMatching), rowIndex)
        {
            SupplierCompoundKeyMatching = supplierCompoundKeyMatching;
            MatchingLinkedStandardItemId = matchingLinkedStandardItemId;
            MatchingStandarItemValue = matchingLinkedStandardItemValue;
            // Field and parameter names differ here: MatchingLinkedSupplierItemId receives
            // alreadyLinkedSupplierItemId, and SupplierCompoundKeyOnLinkedSupplierItem receives
            // that item's key.
            MatchingLinkedSupplierItemId = alreadyLinkedSupplierItemId;
            SupplierCompoundKeyOnLinkedSupplierItem = supplierCompoundKeyOnAlreadyLinkedSupplierItem;
        }
    }
}
