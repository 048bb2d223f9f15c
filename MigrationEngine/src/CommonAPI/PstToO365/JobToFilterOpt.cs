/*
 * Turns the job's ItemTypes list into four flags, one per migrated item type, which the callers
 * read to pick the migrations to run; a null ItemTypes list leaves all four flags false.
 */
namespace CommonAPI.PstToO365
{
    /// <summary>Which item types the job migrates.</summary>
    public class JobToFilterOpt
    {
        public bool MigrateEmails { get; }
        public bool MigrateContacts { get; }
        public bool MigrateCalendarEvents { get; }
        public bool MigrateTasks { get; }

        public JobToFilterOpt(Job job)
        {
            var types = job.ItemTypes;
            // The ?. gives null on a missing list, and comparing with true turns that null into
            // false.
            MigrateEmails = types?.Contains(ItemTypeEnum.Mail) == true;
            MigrateContacts = types?.Contains(ItemTypeEnum.Contact) == true;
            MigrateCalendarEvents = types?.Contains(ItemTypeEnum.Calendar) == true;
            MigrateTasks = types?.Contains(ItemTypeEnum.Task) == true;
        }
    }
}
