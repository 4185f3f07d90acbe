/*
 * Numbered file types with mostly Romanian member names. Each member's integer is its identity, so
 * inserting or reordering implicit members changes the numbers of every member after them.
 */
namespace LandeLor.Models.Enums
    {
        public enum FileType
        {

            /// <summary>
            /// Numbering starts at 1 and each later implicit member is one more, so Pontaj ends up
            /// as 48. default(FileType) is 0, which names no member.
            /// </summary>
            Dispozitii = 1,
            Hotarari,
            Actaditional,
            Contractscanat,
            Documente,
            Avizier,
            Declaratiiavere,
            Declaratiiinterese,
            Neregularitati,
            Petitie,
            Anunturi,
            Juridic,
            Marketing,
            SituatiiFinanciare,
            AsistentaSociala,
            AdeverinteEmitere,
            AdeverinteDosar,
            AlocatiiDeStat,
            TicheteGradinita,
            RegistreSecundare,
            CereriCertificateUrbanism,
            AutorizatiiConstructie,
            CereriAutorizatiiDeConstructii,
            ListaCallCenter,
            MapsPins,
            Oferte,
            Mesaje,
            AcorduriFunctionare,
            CereriAcordFunctionare,
            CereriPrelungireAcordFunctionare,
            AutorizatiiFunctionare,
            CereriAutorizatieFunctionare,
            CereriPrelungireAutorizatieFunctionare,
            AcorduriTemporare,
            CereriAcordTemporar,
            CertificateUrbanism,
            ProiecteBugetare,
            AdeverintaVenit,
            AdeverintaConcediuMedical,
            ContractDeMunca,
            DecizieIncetareContract,
            AdeverintaVechime,
            Concedii,
            StatDePlata,
            IstoricContractDeMuncă,
            Fluturasi,
            AvansDePlata,
            Pontaj,
            /// <summary>
            /// The explicit 50 leaves 49 without a member, and Facturi and Declaratia112 continue
            /// from it as 51 and 52.
            /// </summary>
            ProcesVerbalPrimire=50,
            Facturi,
            Declaratia112
        }
    }
