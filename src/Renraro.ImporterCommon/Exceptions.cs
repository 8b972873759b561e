/*
 * Defines the exceptions an import throws to report an error to its user, each carrying where the
 * error lies: a row index, a column index, two cells, or one cell with an optional supplier
 * compound key. The cell-based constructors build the message themselves by appending a CRLF and
 * "Cell X." to the caller's text, so a thrower passes only its own sentence. The key text is added
 * only by the cell-and-key base.
 */
using System;

using Renraro.Model.ImporterCommon;
using Renraro.Model.ImporterSupplierItems;

namespace Renraro.ImporterCommon
{
    // Base of the errors an import reports to its user.
    public class PCommonBaseException : Exception
    {
        public PCommonBaseException(string message) : base(message)
        {
        }
    }

    public class PCommonRowBaseException : PCommonBaseException
    {
        /// <summary>
        /// Stored as the thrower passes it; this class neither checks nor shifts it.
        /// </summary>
        public readonly int RowIndex;

        public PCommonRowBaseException(string message, int rowIndex) : base(message)
        {
            RowIndex = rowIndex;
        }
    }

    public class PCommonColumnBaseException : PCommonBaseException
    {
        public readonly int ColumnIndex;

        public PCommonColumnBaseException(string message, int columnIndex) : base(message)
        {
            ColumnIndex = columnIndex;
        }
    }

    public class PCommonTwoCellBaseException : PCommonBaseException
    {
        public readonly Cell CellX, CellY;

        /// <summary>
        /// Both cells are kept so the user can be shown two places at once, and neither is added to
        /// the message.
        /// </summary>
        public PCommonTwoCellBaseException(string message, Cell cellX, Cell cellY) : base(message)
        {
            (CellX, CellY) = (cellX, cellY);
        }
    }

    // An error in a cell: the message is the caller's text, a CRLF, "Cell X." and the key text; the key may be null.
    public class PCommonCellKeyBaseException : PCommonBaseException
    {
        public readonly Cell Cell;
        public readonly SupplierCompoundKey Key;

        /// <summary>
        /// The cell is formatted through its own ToString. A null key adds nothing after "Cell X.
        /// ", so the message then ends in a space.
        /// </summary>
        public PCommonCellKeyBaseException(string message, Cell cell, SupplierCompoundKey key)
            : base($"{message}\r\nCell {cell}. {CellOutputHelper.OutputStringIfKeyNotNull(key)}")
        {
            (Cell, Key) = (cell, key);
        }

        /// <summary>
        /// Builds the cell as new Cell(columnIndex, rowIndex). Column comes first, matching the
        /// order of Cell's constructor, although this overload takes the message, then the column,
        /// then the row.
        /// </summary>
        public PCommonCellKeyBaseException(string message, int columnIndex, int rowIndex, SupplierCompoundKey key)
            : this(message, new Cell(columnIndex, rowIndex), key)
        {
        }
    }

    // An error of the importer itself.
    public class PImportInternalCellException : PCommonBaseException
    {
        public readonly Cell Cell;

        /// <summary>
        /// Without a cell, Cell stays null and the message is the caller's text unchanged.
        /// </summary>
        public PImportInternalCellException(string message) : base(message)
        {
        }

        public PImportInternalCellException(string message, Cell cell) : base($"{message}\r\nCell {cell}.")
        {
            Cell = cell;
        }
    }

    public class PImportTypeFoundInDataTableNotSupported : PCommonCellKeyBaseException
    {
        /// <summary>
        /// Passes a null key, so the message names the cell only.
        /// </summary>
        public PImportTypeFoundInDataTableNotSupported(string message, Cell cell) : base(message, cell, null)
        {
        }
    }

    // A value given by name names no item of its feature, or several.
    public class PImportSelectableValueNotFound : PCommonCellKeyBaseException
    {
        /// <summary>
        /// Passes a null key, as a selectable value is looked up by name rather than by supplier
        /// key.
        /// </summary>
        public PImportSelectableValueNotFound(string message, Cell cell) : base(message, cell, null)
        {
        }
    }

    public static class CellOutputHelper
    {
        /// <summary>
        /// Returns an empty string for a null key, so messages about cells without a key get no key
        /// sentence.
        /// </summary>
        public static string OutputStringIfKeyNotNull(SupplierCompoundKey key) => key == null ? "" : $"Supplier Compound Key {key}.";
    }
}
