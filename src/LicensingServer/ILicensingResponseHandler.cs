namespace Dratara.LicensingServer
{
    /// <summary>
    /// Obsługa odpowiedzi serwera licencji - implementowana przez licencjonowany program
    /// </summary>
    public interface ILicensingResponseHandler
    {
        /// <summary>
        /// Licencja poprawna, stacja robocza została dodana do serwera
        /// </summary>
        void LicenseOKWorkstationAdded(string productKey, string activationKey, byte maxUsers, byte maxWorkstations,
            string licenseOwnerInfo);

        /// <summary>
        /// Licencja poprawna, stacja robocza jest zarejestrowana
        /// </summary>
        void LicenseOK(string productKey, string activationKey, byte maxUsers, byte maxWorkstations,
            string licenseOwnerInfo);

        /// <summary>
        /// Wyczerpano liczbę stacji roboczych licencji
        /// </summary>
        void MaxWorkstations(string productKey, byte maxWorkstations, string licenseOwnerInfo);

        /// <summary>
        /// Nie znaleziono aktywnej licencji
        /// </summary>
        void LicenseNotFound();

        /// <summary>
        /// Licencja poprawna, ale stacja robocza nie jest zarejestrowana
        /// </summary>
        void LicenseOKUnknownWorkstation();

        /// <summary>
        /// Operacja nie powiodła się (brak odpowiedzi serwera)
        /// </summary>
        void OperationUnsuccessfully();
    }
}
