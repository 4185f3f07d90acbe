/*
 * Maps the main context's directory entities onto PostgreSQL views over the sign-in server's
 * dms_auth_*_view relations, so users, persons, departments, groups and units are read from there
 * and not stored here. DirectoryViewsSql holds one CREATE OR REPLACE VIEW statement per view, and
 * ConfigureDirectory binds each entity type to the view of the same name with ToView, so a view
 * name must be spelled the same in both places. Because each statement is CREATE OR REPLACE,
 * running the whole array again at a later start redefines the views in place instead of failing.
 */
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models.ContextGeneral;

namespace SyviTecDB.Models
{
    /// <summary>
    /// The main database's directory sets are views over the sign-in server's directory, the
    /// dms_auth_* tables (DmsAuthViewsContext): one id names one record in both. They are made at
    /// start, after those tables, by <see cref="DirectoryViewsSql"/>. LanguagesViews stays a table
    /// that the sign-in server fills.
    /// </summary>
    public partial class ApplicationDbContext
    {
        /// <summary>
        /// SQL expression for a person's display name, used with the alias p that UsersWithPersons
        /// defines. CONCAT treats a NULL part as empty and TRIM drops the spare space, so FirstName
        /// 'Ana' with a NULL LastName gives 'Ana'. When both parts are NULL the result is '', and
        /// NULLIF turns that into NULL rather than an empty name.
        /// </summary>
        private const string FullName = "NULLIF(TRIM(CONCAT(p.\"FirstName\", ' ', p.\"LastName\")), '')";
        /// <summary>
        /// Shared FROM clause for the views that need user and person columns together. The LEFT
        /// JOIN keeps users with no PersonId or no matching person, and their name columns then
        /// come out NULL.
        /// </summary>
        private const string UsersWithPersons = " FROM dms_auth_users_view u LEFT JOIN dms_auth_persons_view p ON p.\"Id\" = u.\"PersonId\"";

        /// <summary>
        /// Every statement reads only dms_auth_* relations, never another view of this array, so
        /// the statements do not depend on each other's order. DmsUnits turns IsActive into 1 or 0.
        /// DmsUsers sets AdminType to 1 for IsAdmin and NULL otherwise, so a super admin without
        /// IsAdmin gets NULL, and it gathers the user's non-null department ids into an array.
        /// DmsUserAdmins repeats the user Id as UserId. Users reports IsDeleted as the negation of
        /// IsActive. DepartmentsViews and DmsDepartments read the same source, and only
        /// DmsDepartments exposes ParentId.
        /// </summary>
        public static readonly string[] DirectoryViewsSql =
        {
            "CREATE OR REPLACE VIEW \"UsersViews\" AS SELECT \"Id\", \"UnitId\", \"PersonId\", \"UserName\", \"EmailAddress\", \"IsActive\", \"IsAdmin\", \"IsSuperAdmin\" FROM dms_auth_users_view",
            "CREATE OR REPLACE VIEW \"PersonsViews\" AS SELECT \"Id\", \"UnitId\", \"FirstName\", \"LastName\", \"PersonalIdentificationNumber\", \"EmailAddress\", \"PhoneNumber\" FROM dms_auth_persons_view",
            "CREATE OR REPLACE VIEW \"DepartmentsViews\" AS SELECT \"Id\", \"UnitId\", \"Name\", \"Code\", \"EmailAddress\" FROM dms_auth_departments_view",
            "CREATE OR REPLACE VIEW \"DmsDepartments\" AS SELECT \"Id\", \"UnitId\", \"Name\", \"Code\", \"EmailAddress\", \"ParentId\" FROM dms_auth_departments_view",
            "CREATE OR REPLACE VIEW \"GroupsViews\" AS SELECT \"Id\", \"UnitId\", \"Name\" FROM dms_auth_groups_view",
            "CREATE OR REPLACE VIEW \"DmsUnits\" AS SELECT u.\"Id\", c.\"Name\", CASE WHEN u.\"IsActive\" THEN 1 ELSE 0 END AS \"Active\", u.\"Uniqueidentifier\" AS \"IntegrationToken\""
                + " FROM dms_auth_units_view u LEFT JOIN dms_auth_companies_view c ON c.\"Id\" = u.\"CompanyId\"",
            "CREATE OR REPLACE VIEW \"DmsUserAdmins\" AS SELECT \"Id\", \"Id\" AS \"UserId\", \"UnitId\" FROM dms_auth_users_view WHERE \"IsAdmin\" OR \"IsSuperAdmin\"",
            "CREATE OR REPLACE VIEW \"DmsUsers\" AS SELECT u.\"Id\", u.\"UnitId\", u.\"EmailAddress\" AS \"Email\", CASE WHEN u.\"IsAdmin\" THEN 1 END AS \"AdminType\", u.\"IsActive\" AS \"Activated\","
                + " ARRAY(SELECT d.\"DepartmentId\" FROM dms_auth_userdepartments_view d WHERE d.\"UserId\" = u.\"Id\" AND d.\"DepartmentId\" IS NOT NULL) AS \"DmsDepartmentIds\" FROM dms_auth_users_view u",
            "CREATE OR REPLACE VIEW \"ApplicationUsers\" AS SELECT u.\"Id\", " + FullName + " AS \"AfisareNume\", u.\"EmailAddress\" AS \"Email\"" + UsersWithPersons,
            "CREATE OR REPLACE VIEW \"Users\" AS SELECT u.\"Id\" AS \"UserId\", u.\"UnitId\", u.\"UserName\" AS \"Username\", " + FullName + " AS \"FullName\","
                + " u.\"EmailAddress\" AS \"Email\", u.\"IsActive\" = false AS \"IsDeleted\"" + UsersWithPersons,
        };

        /// <summary>
        /// Each entity is mapped with ToView, so EF Core queries these names but migrations create
        /// no tables for them. The views therefore have to exist, through DirectoryViewsSql, before
        /// any of these sets is queried.
        /// </summary>
        partial void ConfigureDirectory(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<UsersView>().ToView("UsersViews");
            modelBuilder.Entity<PersonsView>().ToView("PersonsViews");
            modelBuilder.Entity<DepartmentsView>().ToView("DepartmentsViews");
            modelBuilder.Entity<DmsDepartment>().ToView("DmsDepartments");
            modelBuilder.Entity<GroupsView>().ToView("GroupsViews");
            modelBuilder.Entity<DmsUnit>().ToView("DmsUnits");
            modelBuilder.Entity<DmsUserAdmin>().ToView("DmsUserAdmins");
            modelBuilder.Entity<DmsUser>().ToView("DmsUsers");
            modelBuilder.Entity<ApplicationUser>().ToView("ApplicationUsers");
            modelBuilder.Entity<User>().ToView("Users");
        }
    }
}
