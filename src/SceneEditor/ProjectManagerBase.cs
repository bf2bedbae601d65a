/*
 * Abstract base with a static instance property and an abstract lookup of a project item by its
 * string id.
 */
using Mivalix.RuntimeData;
using UnityEngine;

namespace Mivalix.SceneEditor
{
    public abstract class ProjectManagerBase
    {
        public static ProjectManagerBase instance { get; }

        public abstract ProjectItem FindItemByID(string id);
    }
}
