namespace BaseDal {
    /// <summary>
    /// Error sink receiving <see cref="DalGuardReport"/> findings.
    /// </summary>
    public interface IDalGuardSink
    {
        /// <summary>Receives one trip report.</summary>
        void Report(DalGuardReport report);
    }
}
