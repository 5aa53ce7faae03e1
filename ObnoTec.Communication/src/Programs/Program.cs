using System.Collections.Generic;

namespace ObnoTec.Communication.Programs
{
    /// <summary>
    /// A preset program of a unit: its phases in order. The presets live in the units' firmware and
    /// this library knows none of them, so GetProgram finds none, and its callers treat the mode as
    /// they treat an unknown program.
    /// </summary>
    public class Program
    {
        private static readonly Dictionary<(ClinicalMode, int), Program> programs = new Dictionary<(ClinicalMode, int), Program>();

        public List<Phase> Phases { get; } = new List<Phase>();

        /// <summary>
        /// The program of a mode and program number, or null when there is none.
        /// </summary>
        public static Program GetProgram(ClinicalMode mode, int program)
        {
            return programs.TryGetValue((mode, program), out var result) ? result : null;
        }
    }

    public class Phase
    {
        public PhaseType Type { get; set; }
    }
}
