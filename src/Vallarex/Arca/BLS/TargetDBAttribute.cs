using System;

namespace Vallarex.Arca.BLS {
    /// <summary>
    /// The databases a routine is installed in.
    /// </summary>
    public enum TargetDB {
        Adb
    }

    /// <summary>
    /// Marks the database that a SQL CLR routine is installed in.
    /// </summary>
    [AttributeUsage( System.AttributeTargets.Method )]
    public class TargetDBAttribute : System.Attribute {

        public TargetDBAttribute(TargetDB targetDB) {
            this.TargetDB = targetDB;
        }

        public TargetDB TargetDB { get; set; }
    }
}
