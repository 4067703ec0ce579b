/*
 * Assembly-level attribute holding one boolean, Safe; the parameterless constructor sets it to
 * true, and the property stays writable afterwards.
 */
using System;

namespace Vallarex.Arca.BLS {
    [AttributeUsage( System.AttributeTargets.Assembly )]
    public class AssemblySqlClrSafeAttribute : System.Attribute {

        public AssemblySqlClrSafeAttribute(bool safe) {
            this.Safe = safe;
        }

        public AssemblySqlClrSafeAttribute() : this( true ) {
        }

        public bool Safe { get; set; }
    }
}
