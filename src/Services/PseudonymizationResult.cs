namespace KVDT.Services
{
    /// <summary>
    /// Outcome of one pseudonymization run.
    /// </summary>
    internal sealed class PseudonymizationResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>Full path of the written file.</summary>
        public string OutputPath { get; set; }

        /// <summary>Patients whose data were replaced; a patient on several Scheine counts once.</summary>
        public int PatientsReplaced { get; set; }

        /// <summary>Field values replaced with pseudonyms.</summary>
        public int FieldsReplaced { get; set; }
    }
}
