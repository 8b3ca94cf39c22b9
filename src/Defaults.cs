namespace Robosync
{
    class Defaults
    {
        /// <summary>
        /// Any value other than -1 turns on simulated IO; SaveToZip still builds the catalog bytes
        /// but returns before writing them.
        /// </summary>
        public static readonly int ENABLE_SIMULATE_IO = -1; // -1 - normal working mode, anyother number - output seesage {ENABLE_SIMULATE_IO}- IO simulated, except catalog related operations IO
        public static readonly bool DISABLE_OUTPUT_ON_CONSOLE = false;

    }
}
