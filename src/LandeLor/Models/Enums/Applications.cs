/*
 * Numbers the application modules from 0 to 9, with None = 0 as the enum's default value.
 */
namespace LandeLor.Models.Enums
    {
        public enum Applications
        {
            None = 0,
            Portal = 1,
            CRM = 2,
            Ticketing = 3,
            Bookeeping = 4,
            Contracts = 5,
            Estimates = 6,
            iLight = 7,
            Orders = 8,
            DocumentManagement = 9
        }
    }
