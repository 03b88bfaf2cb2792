/*
 * Runs raw SQL text through an Entity Framework Core context's connection and maps every result
 * row onto a new instance of T. Columns are matched to properties by name, ignoring case.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public static class Extensions
    {
        public static List<T> ExecuteQuery<T>(this DbContext db, string query) where T : class, new()
        {
            var connection = db.Database.GetDbConnection();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = query;
                command.CommandType = System.Data.CommandType.Text;
                db.Database.OpenConnection();
                using (var reader = command.ExecuteReader())
                {
                    var result = new List<T>();
                    // DeclaredOnly skips inherited properties, and NonPublic lets non-public ones
                    // be filled as well.
                    var PropInfo = new T().GetType().GetProperties(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).ToList();
                    while (reader.Read())
                    {
                        var obj = new T();
                        for (int fieldCount = 0; fieldCount < reader.FieldCount; fieldCount++)
                        {
                            var name = reader.GetName(fieldCount);
                            // With columns Id, NAME and Extra, the first two set Id and Name and
                            // Extra is ignored; properties with no matching column keep their
                            // defaults, and if two properties differ only by case, the first one
                            // wins.
                            var prop = PropInfo.FirstOrDefault(a => a.Name.ToLower().Equals(name.ToLower()));
                            if (prop != null)
                            {
                                // The reader's value is set with no conversion, so the column's
                                // type must be assignable to the property's type.
                                var val = reader.IsDBNull(fieldCount) ? null : reader[fieldCount];
                                prop.SetValue(obj, val, null);
                            }

                        }

                        result.Add(obj);
                    }

                    return result;
                }
            }
        }
    }
}
