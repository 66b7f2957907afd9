namespace PrivaZa
{
    // Defines how a config document should be interpreted when multiple files are loaded for one module.
    public enum ConfigDataMethod
    {
        Replace = 0,
        Add = 1,
        Upsert = 2,
    }

    // Declares whether an addonable or multi-JSON module should accept the first or the last duplicate.
    public enum DuplicateRulePolicy
    {
        NotApplicable = 0,
        FirstWins = 1,
        LastWins = 2,
        FirstWinsIgnoreIfSameAsBase = 3,
    }

    // Shared metadata header contract for addonable and multi-JSON configuration documents.
    public interface IConfigDocument
    {
        string DataType { get; set; }

        ConfigDataMethod DataMethod { get; set; }

        int Version { get; set; }
    }

    // Marks a module as exposing addon/multi-JSON data types in addition to its normal config type.
    public interface IConfigDataTypedModule
    {
        string PrimaryDataType { get; }

        string AddonDataType { get; }

        string MultiJsonDataType { get; }
    }

    // Base type for addonable/multi-JSON config documents so every mod can use the same minimal contract.
    public abstract class ConfigDocumentBase : IConfigDocument
    {
        protected ConfigDocumentBase(string dataType, ConfigDataMethod method, int version)
        {
            DataType = dataType;
            DataMethod = method;
            // Versions of zero or below become 1.
            Version = version <= 0 ? 1 : version;
        }

        public string DataType { get; set; }

        public ConfigDataMethod DataMethod { get; set; }

        public int Version { get; set; }
    }

    public static class ConfigDocumentHeader
    {
        /// <summary>
        /// Overwrites all header fields on the given document and returns the same instance.
        /// </summary>
        public static T Ensure<T>(T document, string dataType, ConfigDataMethod method, int version)
            where T : class, IConfigDocument
        {
            if (document == null)
                throw new System.ArgumentNullException(nameof(document));

            document.DataType = dataType;
            document.DataMethod = method;
            document.Version = version <= 0 ? 1 : version;
            return document;
        }
    }
}
