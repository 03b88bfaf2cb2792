/*
 * Holds the selectable orifice values for one pipe size as an observable collection, so anything
 * bound to it sees the list change each time it is rebuilt. SetListbyPipe picks a fixed base table
 * by pipe index and keeps it in storageList. It then replaces the collection's contents with each
 * base value converted to display units and rounded to two decimal places.
 */
using OBLAVIK.Melletor.MeasurementConversion;
using System.Collections.Generic;
using System.Collections.ObjectModel;


namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class OrificeValues : ObservableCollection<double>
    {
        public List<double> storageList { get; set; }


        /// <summary>
        /// Creates the orifice list as per pipe size (index) and the current unit of measurement
        /// </summary>
        /// <param name="Uom"></param>
        /// <param name="index"></param>
        public void SetListbyPipe(int Uom,int index)
            {
                 // Indexes 0 to 2 pick a table, and each table starts with 0. Index 1, for
                 // example, yields nine entries. Any other index leaves only the single value 0.
                 switch (index)
                {
                    case 0:
                        storageList = new List<double> { 0,6.6, 10.16, 19.05, 24.13 };
                    break;
                    case 1:
                    storageList = new List<double> { 0,6.6, 10.16, 12.70, 19.05, 25.40, 31.75, 35.56, 40.64 };
                    break;
                    case 2:
                        storageList = new List<double> { 0, 15.24, 25.40, 31.75, 38.10, 44.45, 50.80, 53.34, 60.96 };
                    break;
                    default:
                    storageList = new List<double> { 0 };
                    break;
            }
            // Clearing first means the collection shows only the newly chosen table, while
            // storageList keeps the unconverted base values.
            this.Clear();

            foreach (var c in storageList)
           {
                Add(UoMConverter.ConvertToDisplayUnitsAndRound(Uom, c, 2));
               
           }

        }
    }
}
