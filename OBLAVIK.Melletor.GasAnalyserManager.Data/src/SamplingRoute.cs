/*
 * Holds a named sampling route whose List holds ordered RouteItem steps. ResolveReferences turns
 * each step's ids into references taken from a full top-level group tree, and
 * SamplePointsManager.GenerateGroupListFromRoutes later reads those references from the items.
 */
using System.Collections.ObjectModel;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data 
{
    using System;

    public class SamplingRoute
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public bool CanEdit { get; set; }

        public DateTime TimeCreatedUTC { get; set; }

        public DateTime? TimeModifiedUTC { get; set; }

        public SamplingRoute()
        {
            // New routes are editable by default; List is not created here, so it stays null until
            // assigned.
            CanEdit = true;
        }

        public ObservableCollection<RouteItem> List { get; set; }

        /// <summary>
        /// Attempts to resolve any references held in the collection item to their actual types.
        /// </summary>
        /// <returns>Returns the number of reference that could not be resolved.</returns>
        public int ResolveReferences(TopLevelGroupList fullList)
        {
            int errorCount = 0;
            // List must be non-null: the loop sits outside the try, so a null List throws rather
            // than being counted. Example: three steps, one fully found, one with a missing
            // second-level id and one with a missing point id, return 2.
            foreach (RouteItem ril in List)
            {
                try
                {
                    // Find gives null when no group has this Id, which alone adds no error, so a
                    // step naming only a missing top-level group is not counted.
                    ril.TopLevelGroup = fullList.Find(i => i.Id == ril.TopLevelGroupId);

                    if (ril.SecondLevelGroupId != null)
                    {
                        SecondLevelGroup foundSLG = null;
                        // Matches by reference to the group just found, so a missing top-level
                        // group leaves foundTLG null and the step counts as one error.
                        TopLevelGroup foundTLG = fullList.Find(t => t == ril.TopLevelGroup);
                        if (foundTLG != null && foundTLG.Groups != null)
                        {
                            foreach (SecondLevelGroup slg in foundTLG.Groups)
                            {
                                if (slg.Id == ril.SecondLevelGroupId)
                                {
                                    foundSLG = slg;
                                    break;
                                }
                            }
                        }

                        if (foundSLG != null)
                        {
                            ril.SecondLevelGroup = foundSLG;

                            if (ril.SamplePointId != null)
                            {
                                SamplePoint sp = null;
                                // A second-level group whose SamplePoints is null throws here, and
                                // the catch below turns that into one counted error.
                                foreach (SamplePoint tsp in foundSLG.SamplePoints)
                                {
                                    if (tsp.Id == ril.SamplePointId)
                                    {
                                        sp = tsp;
                                        break;
                                    }
                                }

                                // When a point or second-level group is not found, the step's
                                // earlier reference is left as it was, not cleared.
                                if (sp != null)
                                    ril.SamplePoint = sp;
                                else
                                    errorCount++;
                            }
                        }
                        else
                        {
                            errorCount++;
                        }
                    }
                }
                catch (NullReferenceException)
                {
                    errorCount++;
                }
            }

            return errorCount;
        }
    }
}
