/*
 * Describes one exportable column and renders its display text, which is the name with the unit in
 * brackets.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.DataExport
{
    using System.Text;

    /// <summary>
    /// Column in the readings data grid which defines exportable data 
    /// </summary>
    public class ExportColumn
    {
        /// <summary>
        /// Set by the first ToString call and returned by every later call, so later edits to Name
        /// or UoMName do not show.
        /// </summary>
        private string cachedListDisplay;

        public int ExportOrder { get; set; }

        public ExportColumnType Type { get; set; }

        public int? Id { get; set; }

        public string Name { get; set; }

        public string Alias { get; set; }

        public string UoMName { get; set; }

        public override string ToString()
        {
            if (this.cachedListDisplay != null)
            {
                return this.cachedListDisplay;
            }

            StringBuilder cachedListDisplay = new StringBuilder();

            cachedListDisplay.Append(this.Name);

            // An empty unit or "N/A" is left out, so Name "CH4" with UoMName "%" gives "CH4 (%)",
            // but with "N/A" gives just "CH4".
            if (!string.IsNullOrEmpty(this.UoMName) && this.UoMName != "N/A")
            {
                cachedListDisplay.Append(" (" + this.UoMName + ")");
            }

            this.cachedListDisplay = cachedListDisplay.ToString();

            return this.cachedListDisplay;
        }
    }
}
