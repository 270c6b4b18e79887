/*
 * Maps a Patient row to read-only properties. BirthDate unboxes to a non-nullable DateTime, so a
 * null birth date makes its getter throw.
 */
using System;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
    public class Patient : EntityObject
    {
        public Guid PatientUid { get { return (Guid)this["PatientUid"]; } }
        public string FirstName { get { return (string)this["FirstName"]; } }
        public string LastName { get { return (string)this["LastName"]; } }
        public DateTime BirthDate { get { return (DateTime)this["BirthDate"]; } }
    }
}
