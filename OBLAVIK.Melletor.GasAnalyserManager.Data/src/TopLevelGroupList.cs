/*
 * Named list of TopLevelGroup that adds no members of its own.
 */
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data 
{
    public class TopLevelGroupList : List<TopLevelGroup>
    {
    }
}
