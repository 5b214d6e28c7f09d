using CrystalDecisions.Shared;

namespace Elderix.Crystal.Model
{
    /// <summary>
    /// A parameter that a report needs: its name and the kind of value it takes.
    /// </summary>
    public class CrystalParameter
    {
        public string Name { get; set; }
        public ParameterValueKind Type { get; set; }
    }
}
