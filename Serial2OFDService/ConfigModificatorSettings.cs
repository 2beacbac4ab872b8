/*
 * Holds three string settings: a root node, a node to edit and a configuration path.
 */
namespace Serial2OFDService
{
    public class ConfigModificatorSettings
    {
        public string RootNode { get; set; }
        public string NodeForEdit { get; set; }
        public string ConfigPath { get; set; }
    }
}
