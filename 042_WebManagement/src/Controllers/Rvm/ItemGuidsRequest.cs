/*
 * Holds a settable array of GUIDs, which may be null or empty.
 */
namespace Web.Management.Controllers.Rvm {
    using System;
    
    public class ItemGuidsRequest {
        
        public Guid[] Guids { get; set; }
    }
}
