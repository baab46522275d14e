namespace Tunnel
{
    internal static class OneCReaderFactory
    {
        /// <summary>
        /// Order matters: UseCom wins over DirectRead, and DirectRead applies only to file bases;
        /// a null cfg falls through to the COM reader.
        /// </summary>
        public static IOneCReader Create(BridgeConfig? cfg)
        {
            if (cfg?.UseCom == true)
                return new ComOneCReader(cfg);

            if (cfg?.DirectRead == true && cfg.Kind == BaseKind.File)
                return new DirectOneCReader(cfg);
            if (cfg?.Kind == BaseKind.Sql)
                return new SqlOneCReader(cfg);

            return new ComOneCReader(cfg);
        }
    }
}
