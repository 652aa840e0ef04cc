using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
namespace IsolineEditing
{
    /// <summary>
    /// Base class for matching objects
    /// </summary>
    public class Matcher : IDisposable
    {
        protected List<MeshRecord> meshList=new List<MeshRecord>();

        protected MeshRecord source = null;

        /// <summary>
        /// Obtain meshes from the outside
        /// Here we assume the list does not change.
        /// </summary>
        public void ObtainObjects(List<MeshRecord> list)
        {
            // Stores the caller's list itself, not a copy, so later changes to it show here.
            meshList = list;
            // An empty list leaves source unchanged.
            if (list.Count > 0)
                source=list[0];
        }

        public Matcher()
        { }

        ~Matcher()
        {
            Dispose();
        }

        public void Dispose()
        {
        }
    }
}
