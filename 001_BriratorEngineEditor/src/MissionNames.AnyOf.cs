using System.Collections.Generic;
using System.Linq;

namespace Brirator.Engine.Editor
{
    internal sealed partial class MissionNames
    {
        /// <summary>Units cited as alternatives: one by its name, several as a list whose last is joined by <c>or</c>.</summary>
        private string AnyOf(IReadOnlyList<ObjectKey> keys)
        {
            var names = keys.Select(key => Object(key).Full).ToList();
            return names.Count == 1 ? names[0] : $"{string.Join(", ", names.Take(names.Count - 1))} or {names[^1]}";
        }
    }
}
