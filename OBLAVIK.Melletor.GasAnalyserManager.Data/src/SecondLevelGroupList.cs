/*
 * Named list of SecondLevelGroup that adds no members of its own.
 */
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data 
{
    public class SecondLevelGroupList : List<SecondLevelGroup>
    {
    }
}
