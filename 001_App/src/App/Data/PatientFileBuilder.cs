/*
 * Collects patient records into a RavePointPatientSerializer and turns them into XML. AccountId
 * reads and writes the header's account id, AddRecords appends one entry per record in input
 * order, and ToXml serializes the whole document. AccountId and records can be set in either
 * order, since both only change the held serializer.
 */
using System.Collections.Generic;

namespace App.Data {
   internal class PatientFileBuilder : PatientFileBuilderBase {
      private readonly Core.Database.Structures.RavePoint.PatientSerialization.RavePointPatientSerializer serializer;

      public PatientFileBuilder() {
         this.serializer = new Core.Database.Structures.RavePoint.PatientSerialization.RavePointPatientSerializer();
      }

      public string AccountId {
         get {
            return this.GetSerializer().Header.PmAccountId;
         }
         set {
            this.GetSerializer().Header.PmAccountId = value;
         }
      }

      [global::System.Runtime.CompilerServices.SpecialName]
      private Core.Database.Structures.RavePoint.PatientSerialization.RavePointPatientSerializer GetSerializer() {
         return this.serializer;
      }

      public void AddRecords(IEnumerable<IntegrationMessages.PatientDetails> patients) {
         if (patients == null) {
            return;
         }

         foreach (var patient in patients) {
            this.AddRecord(patient);
         }
      }

      public string ToXml() {
         return Core.Utilities.XmlSerialization<Core.Database.Structures.RavePoint.PatientSerialization.RavePointPatientSerializer>.ToXml(this.GetSerializer());
      }

      /// <summary>
      /// Null records are skipped. A deleted record becomes a delete entry holding only the id, and
      /// any other record becomes a full add entry.
      /// </summary>
      private void AddRecord(IntegrationMessages.PatientDetails patient) {
         if (patient == null) {
            return;
         }

         if (patient.WasDeleted) {
            this.GetSerializer().Patients.Add(Core.Database.Structures.RavePoint.PatientSerialization.RavePointPatientDelete.FromRecord(patient));
            return;
         }

         this.GetSerializer().Patients.Add(Core.Database.Structures.RavePoint.PatientSerialization.RavePointPatientAdd.FromRecord(patient));
      }
   }
}
