/*
 * Converts dates and doubles to and from text using the import settings' DataCulture, overriding
 * the base converter's methods and reading the culture on each call.
 */
using System;
using System.Globalization;
using Renraro.CommonImportExport;
using Renraro.Model.ImporterSupplierItems;
using Renraro.PTableImporterExporterCommon;

namespace Renraro.ImporterSupplierItems
{
    public class SupplierItemsTypesConverter : CommonTypesConverter
    {
        private readonly IImportSupplierItemsSettings _settings;

        public SupplierItemsTypesConverter(IImportSupplierItemsSettings settings)
        {
            this._settings = settings;
        }

        public override DateTime StringToDate(string s)
        {
            // Drops the time of day, so "3/5/2020 14:30" yields midnight of that day.
            return DateTime.Parse(s, this._settings.DataCulture.DateTimeFormat).Date;
        }

        public override string DateToToString(DateTime d)
        {
            // Uses the culture's short date pattern, so no time part is written.
            return d.ToString(this._settings.DataCulture.DateTimeFormat.ShortDatePattern, this._settings.DataCulture.DateTimeFormat);
        }

        public override double StringToDouble(string s)
        {
            // Float style accepts a sign, decimal point and exponent, but not thousands
            // separators.
            return double.Parse(s, NumberStyles.Float, this._settings.DataCulture.NumberFormat);
        }

        public override string DoubleToString(double d)
        {
            // Writes up to fifteen decimals and drops trailing zeros, so 2.50 becomes "2.5".
            return d.ToString("0.###############", this._settings.DataCulture.NumberFormat);
        }
    }
}
