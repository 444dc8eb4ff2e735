/*
 * Request body that RegistrationClient posts as PascalCase JSON to register a user, carrying
 * identity, install and validation fields.
 */
using System;
using App.Text;

namespace Dramevik.Cloud.DataTypes
{
    internal class UserRegistration_Input
    {
        string _Email = StringTable.GetText1();

        public string Name { get; init; }
        public string Email
        {
            get { return (_Email?.Trim().ToLowerInvariant()); }
            init { _Email = value; }
        }
        public string Organization { get; init; }
        public string InstallUUID { get; init; }
        public string RegistrationUUID { get; init; }
        public string EncryptionKeyAsBase64 { get; init; }
        public string ValidationCode { get; init; }
        public bool ValidationEmailRequested { get; init; }
    }
}
