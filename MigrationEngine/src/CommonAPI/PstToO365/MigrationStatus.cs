/*
 * Names three outcomes of a migration: Completed, Failed or Stopped.
 */
namespace CommonAPI.PstToO365
{
    public enum MigrationStatus { Completed, Failed, Stopped }
}
