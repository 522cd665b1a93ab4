/*
 * Saves an order entry form into a tenant's database and looks up that tenant's patients.
 * SaveOrder opens one transaction and passes a SaveOperationBundle down a chain: patient, then
 * visit, then visit insurance and sample, then the sample's test orders (with their ICD links) and
 * medications. Each insert writes its new key back onto the model before the next level reads it.
 * An id of zero or less means insert, otherwise update, and for existing test orders and
 * medications a delPending flag means delete. The patient-level helper commits once and then
 * notifies LORVOLIX, and SaveOrder's finally rolls back whatever was not committed. The lookup
 * methods build parameterised SQL and return paged results.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using MySqlConnector;
using System;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using WebPortal.Types;

namespace WebPortal.Services
{
    public partial class ApiService
    {
        #region Saving

        /// <summary>
        /// Saves what the order entry form sends in one transaction of the user's tenant: a patient
        /// without id is added, otherwise modified; LORVOLIX is told after the commit. Rolls back
        /// when a step throws.
        /// </summary>
        public async Task SaveOrder(ClaimsPrincipal user_, OrderContext model_, LorvolixHttpClient lorvolix_)
        {
            // No cancellation is offered to callers, so every awaited database call in the save
            // chain runs with a token that never fires.
            var token = System.Threading.CancellationToken.None;
            // The tenant comes from the user's claims, so the whole save lands in that client's
            // database and nowhere else.
            var (clientDb, clientTxn) = await apidb.ClientTransaction(user_.GetClientId(), token);
            try
            {
                var sob = new SaveOperationBundle
                {
                    ClientId = user_.GetClientId(),
                    Model = model_,
                    ClientDb = clientDb,
                    ClientTxn = clientTxn,
                    Token = token,
                    Lorvolix = lorvolix_,
                    User = user_
                };

                // Patient id decides the branch: 0 or a negative id inserts a new patient, and any
                // positive id updates the stored one. There is no catch, so an exception reaches
                // the caller after the finally block has run.
                await (model_.Patient.id <= 0 ? TryAddPatient(sob) : TryModifyPatient(sob));
            }
            finally
            {
                // The rollback runs only while the transaction still reports a connection. A
                // transaction already finished by the helpers' commit is left alone. If the
                // LORVOLIX call after the commit throws, the saved rows therefore stay saved.
                if (clientTxn?.Connection != null)
                    await clientTxn.RollbackAsync();

                // Closes the tenant connection on success and on failure alike, after the rollback
                // step.
                if (clientDb != null)
                    await clientDb.CloseAsync();
            }
        }

        #region Saving Helpers

        /// <summary>
        /// Inserts a new patient and, if the form carries a new visit, the visit's whole subtree.
        /// It then commits and tells LORVOLIX about the new patient.
        /// </summary>
        private async Task TryAddPatient(SaveOperationBundle sob)
        {
            var newPatient = sob.Model.Patient;

            // An empty or auto MRN gets the next claimed number. A typed MRN is first checked for
            // an existing patient, and a match aborts the save, which the caller then rolls back.
            if (newPatient.mrn.IsEmptyOrAutoRn())
                newPatient.mrn = ClaimNextMrn();
            else if (await GetPatientByMrn(sob.ClientId, newPatient.mrn, true) != null)
                throw new WP2ObjectExistsException($"Patient with MRN '{newPatient.mrn}' already exists.");

            // InsertAsync returns the generated key, and it is stored on the model so the visit
            // and sample inserts can reference it.
            newPatient.id = await sob.ClientDb.InsertAsync(newPatient.ToEntity(), sob.ClientTxn);

            var notifyLorvolixAboutNewPatient = true;

            // The pattern matches only a non-null visit whose id is 0 or less. An existing visit,
            // or no visit, adds nothing under a new patient.
            if (sob.Model.Visit is { id: <= 0 })
                await TryAddVisit(sob);

            // The commit is the one point where this branch's inserts become permanent. It must
            // come after every child insert and before the notification.
            await sob.ClientTxn.CommitAsync(sob.Token);

            if (notifyLorvolixAboutNewPatient)
            {
                // Visit and sample fall back to 0 when absent, so LORVOLIX gets 0 for them when
                // the form created only a patient.
                var model = new
                {
                    ClientId = sob.ClientId,
                    Patient = sob.Model.Patient.id,
                    Visit = sob.Model.Visit?.id ?? 0,
                    Sample = sob.Model.Sample?.sid ?? 0
                };

                await sob.Lorvolix.NotifyAboutNewPatient(model);
            }
        }

        /// <summary>
        /// Inserts a visit under the current patient, then its insurance and sample, which both
        /// need the visit key this insert produces.
        /// </summary>
        private async Task TryAddVisit(SaveOperationBundle sob)
        {
            var patient = sob.Model.Patient;
            var visit = sob.Model.Visit;

            // VRN handling mirrors the MRN rule: claim one when empty or auto, otherwise reject a
            // VRN that is already on file.
            if (visit.visitId.IsEmptyOrAutoRn())
                visit.visitId = ClaimNextVrn();
            else if (await GetVisitById(sob.ClientId, visit.visitId, true) != null)
                throw new WP2ObjectExistsException($"Visit with VRN '{visit.visitId}' already exists.");

            // The admission time is set by the server's local clock at save time, overriding
            // anything the form sent.
            visit.admitted = DateTime.Now;

            // The patient is passed to ToEntity so the visit row is linked to the patient id
            // stored just before.
            visit.id = await sob.ClientDb.InsertAsync(visit.ToEntity(patient), sob.ClientTxn);

            // Insurance and sample are both optional, and each is inserted only when the form
            // supplied one.
            if (sob.Model.VisitInsurance is not null)
                await TryAddVisitInsurance(sob);

            if (sob.Model.Sample is not null)
                await TryAddSample(sob);
        }

        private async Task TryAddVisitInsurance(SaveOperationBundle sob)
        {
            var visit = sob.Model.Visit;

            var dbInsurance = sob.Model.VisitInsurance;
            // The foreign key is copied from the visit, whose id was set by the preceding insert.
            dbInsurance.visit = visit.id;

            dbInsurance.id = await sob.ClientDb.InsertAsync(dbInsurance.ToEntity(), sob.ClientTxn);
        }

        /// <summary>
        /// Fills a new sample from the patient, visit, user and form options, inserts it, and then
        /// inserts its test orders and medications.
        /// </summary>
        private async Task TryAddSample(SaveOperationBundle sob)
        {
            var patient = sob.Model.Patient;
            var visit = sob.Model.Visit;
            var sample = sob.Model.Sample;

            // Both the numeric keys and the readable numbers (MRN, VRN) are copied onto the
            // sample, so the patient and visit must already be saved.
            sample.patientId = patient.id;
            sample.patientMrn = patient.mrn;
            sample.visitId = visit.id;
            sample.visitRn = visit.visitId;
            // The user id claim must parse as an int. A non-numeric claim throws FormatException
            // and the whole save rolls back.
            sample.orderedBy = int.Parse(sob.User.GetUserId());
            sample.dtOrdered = DateTime.Now;
            // SampleOptions is dereferenced without a null check, so a form with a sample must
            // also send sample options.
            sample.fasting = sob.Model.SampleOptions.Fasting;
            sample.orderingPhysician = sob.Model.SampleOrderingPhysician?.id;
            // Status is set to "O" here, and each test order copies it.
            sample.status = "O";

            // Accession numbers are claimed per client, unlike MRN and VRN, and a typed accession
            // that already exists aborts the save.
            if (sample.sampleRn.IsEmptyOrAutoRn())
                sample.sampleRn = await ClaimNextSampleRn(sob.ClientId);
            else if (await GetSampleByRn(sob.ClientId, sample.sampleRn, true) != null)
                throw new WP2ObjectExistsException($"Sample with Accession '{sample.sampleRn}' already exists.");

            // The sample key set here becomes sample_sid on each order and sid on each ICD link
            // and medication.
            sample.sid = await sob.ClientDb.InsertAsync(sample.ToEntity(), sob.ClientTxn);

            if (sob.Model.SampleTestOrders is not null)
                foreach (var og in sob.Model.SampleTestOrders)
                    await TryAddTestOrder(sob, og);

            if (sob.Model.SampleMedications is not null)
                foreach (var med in sob.Model.SampleMedications)
                    await TryAddMedication(sob, med);
        }

        /// <summary>
        /// Inserts one test order for the current sample, then one row per ICD attached to it.
        /// </summary>
        private async Task TryAddTestOrder(SaveOperationBundle sob, OrderViewModel ovm)
        {
            var sample = sob.Model.Sample;

            // The order inherits fasting, ordering provider, order time, requester and status from
            // the sample rather than from the view model.
            var ogResult = ovm.ToEntity();

            ogResult.sample_sid = sample.sid;
            ogResult.fasting = sample.fasting;
            ogResult.ordering_provider = sample.orderingPhysician;
            ogResult.requested_timestamp = sample.dtOrdered;
            ogResult.requestor_identifier = int.Parse(sob.User.GetUserId());
            ogResult.status = sample.status;

            // The generated order_id is needed before the ICD loop, which links each ICD row to
            // it.
            ogResult.order_id = await sob.ClientDb.InsertAsync(ogResult, sob.ClientTxn);

            // Each ICD row gets both the order and sample keys, and its own generated index is
            // written back.
            foreach (var icd in ogResult.OrderIcds)
            {
                icd.oid = ogResult.order_id;
                icd.sid = sample.sid;

                icd.idx = await sob.ClientDb.InsertAsync(icd, sob.ClientTxn);
            }
        }

        private async Task TryAddMedication(SaveOperationBundle sob, SampleMedication sm)
        {
            var sample = sob.Model.Sample;

            sm.sid = sample.sid;
            // The submitted hours text is converted into the stored hrs value before the insert;
            // ConvertAge defines that conversion.
            sm.hrs = SampleMedication.ConvertAge(sm.sHrs);

            sm.idx = await sob.ClientDb.InsertAsync(sm, sob.ClientTxn);
        }

        /// <summary>
        /// Updates an existing patient, then adds or updates the visit subtree, commits, and
        /// notifies LORVOLIX of the change.
        /// </summary>
        private async Task TryModifyPatient(SaveOperationBundle sob)
        {
            var patient = sob.Model.Patient;

            // Dapper.Contrib's UpdateAsync returns false when no row matched the key, and that is
            // treated as a failed save.
            if (!await sob.ClientDb.UpdateAsync(patient.ToEntity(), sob.ClientTxn))
                throw new WP2OrderSaveException($"Failed to update patient with MRN '{patient.mrn}'");

            // A missing visit leaves visits untouched. A visit with id 0 or less is inserted with
            // its subtree, and any other visit is updated.
            var visit = sob.Model.Visit;
            if (visit is not null)
                await (visit.id <= 0 ? TryAddVisit(sob) : TryModifyVisit(sob));

            await sob.ClientTxn.CommitAsync(sob.Token);

            var model = new
            {
                ClientId = sob.ClientId,
                Patient = sob.Model.Patient.id,
                Visit = sob.Model.Visit?.id ?? 0,
                Sample = sob.Model.Sample?.sid ?? 0
            };

            await sob.Lorvolix.NotifyAboutModifyPatient(model);
        }

        /// <summary>
        /// Updates the visit row, then adds or updates its insurance and sample according to each
        /// one's key.
        /// </summary>
        private async Task TryModifyVisit(SaveOperationBundle sob)
        {
            var patient = sob.Model.Patient;
            var visit = sob.Model.Visit;

            if (!await sob.ClientDb.UpdateAsync(visit.ToEntity(patient), sob.ClientTxn))
                throw new WP2OrderSaveException($"Failed to update visit '{visit.visitId}' for patient with MRN '{patient.mrn}'");

            // Insurance with id 0 or less is new and gets inserted with this visit's key;
            // otherwise the existing row is updated.
            var insurance = sob.Model.VisitInsurance;
            if (insurance is not null)
                await (insurance.id <= 0 ? TryAddVisitInsurance(sob) : TryModifyVisitInsurance(sob));

            var sample = sob.Model.Sample;
            if (sample is not null)
                await (sample.sid <= 0 ? TryAddSample(sob) : TryModifySample(sob));
        }

        /// <summary>
        /// The patient and visit are read only to build the error message.
        /// </summary>
        private async Task TryModifyVisitInsurance(SaveOperationBundle sob)
        {
            var patient = sob.Model.Patient;
            var visit = sob.Model.Visit;
            var dbInsurance = sob.Model.VisitInsurance;

            if (!await sob.ClientDb.UpdateAsync(dbInsurance.ToEntity(), sob.ClientTxn))
                throw new WP2OrderSaveException($"Failed to update visit insurance for visit '{visit.visitId}' for patient with MRN '{patient.mrn}'");
        }

        /// <summary>
        /// Refreshes the sample's links and options and updates it, then reconciles its test orders
        /// and medications item by item.
        /// </summary>
        private async Task TryModifySample(SaveOperationBundle sob)
        {
            var patient = sob.Model.Patient;
            var visit = sob.Model.Visit;
            var sample = sob.Model.Sample;

            sample.patientId = patient.id;
            sample.patientMrn = patient.mrn;
            sample.visitId = visit.id;
            sample.visitRn = visit.visitId;
            // The order time and ordering user are left as first saved; only the links, fasting,
            // physician and status are rewritten.
            sample.fasting = sob.Model.SampleOptions.Fasting;
            sample.orderingPhysician = sob.Model.SampleOrderingPhysician?.id;
            // Saving again resets the status to "O" whatever it was before.
            sample.status = "O";

            if (!await sob.ClientDb.UpdateAsync(sample.ToEntity(), sob.ClientTxn))
                throw new WP2OrderSaveException($"Failed to update sample for visit '{visit.visitId}' for patient with MRN '{patient.mrn}'");

            // The key is checked before delPending, so a new order flagged for deletion is still
            // inserted. Example: id 0 with delPending true inserts; id 12 with delPending true
            // deletes; id 12 without the flag updates.
            if (sob.Model.SampleTestOrders is not null)
                foreach (var og in sob.Model.SampleTestOrders)
                    await (og.id <= 0 ? TryAddTestOrder(sob, og) : og.delPending ? TryRemoveTestOrder(sob, og) : TryModifyTestOrder(sob, og));

            // Medications follow the same order of checks, keyed on idx.
            if (sob.Model.SampleMedications is not null)
                foreach (var med in sob.Model.SampleMedications)
                    await (med.idx <= 0 ? TryAddMedication(sob, med) : med.delPending ? TryRemoveMedication(sob, med) : TryModifyMedication(sob, med));
        }

        /// <summary>
        /// On an existing order only the priority is rewritten. The ICD links are then brought in
        /// line with the submitted list.
        /// </summary>
        private async Task TryModifyTestOrder(SaveOperationBundle sob, OrderViewModel ovm)
        {
            await sob.ClientDb.ExecuteAsync("UPDATE `orders` SET `priority` = @priority WHERE `order_id` = @oid", new { priority = ovm.priority, oid = ovm.id }, sob.ClientTxn);

            // The stored ICD indexes are read inside the transaction, so the comparison sees this
            // save's own earlier changes.
            var orderIcds = await sob.ClientDb.QueryAsync<int>("SELECT icd_idx FROM `order_icd` WHERE `sid` = @sid AND `oid` = @oid", new { sid = ovm.sampleId, oid = ovm.id }, sob.ClientTxn);

            // Example: stored {3, 5} and submitted {5, 7} insert 7 here. The removal step then
            // deletes 3, and 5 is untouched.
            var addedIcds = ovm.icdIds.Except(orderIcds);
            foreach (var icdIdx in addedIcds)
                await sob.ClientDb.ExecuteAsync("INSERT INTO `order_icd` (`oid`, `icd_idx`, `sid`) VALUES (@oid, @icd_idx, @sid);", new { oid = ovm.id, icd_idx = icdIdx, sid = ovm.sampleId }, sob.ClientTxn);

            // Links are matched by sample, order and ICD index together, so only this order's rows
            // are removed.
            var removedIcds = orderIcds.Except(ovm.icdIds);
            foreach (var icdIdx in removedIcds)
                await sob.ClientDb.ExecuteAsync("DELETE FROM `order_icd` WHERE `sid` = @sid AND `oid` = @oid AND `icd_idx` = @icd_idx", new { sid = ovm.sampleId, oid = ovm.id, icd_idx = icdIdx }, sob.ClientTxn);
        }

        private async Task TryModifyMedication(SaveOperationBundle sob, SampleMedication sm)
        {
            var patient = sob.Model.Patient;
            var visit = sob.Model.Visit;
            var sample = sob.Model.Sample;

            // Hours are recomputed from the submitted text on every update, as on insert.
            sm.hrs = SampleMedication.ConvertAge(sm.sHrs);

            if (!await sob.ClientDb.UpdateAsync(sm, sob.ClientTxn))
                throw new WP2OrderSaveException($"Failed to update medication for sample '{sample.sampleRn}' during visit '{visit.visitId}' for patient with MRN '{patient.mrn}'");
        }

        private async Task TryRemoveTestOrder(SaveOperationBundle sob, OrderViewModel ovm)
        {
            var patient = sob.Model.Patient;
            var visit = sob.Model.Visit;
            var sample = sob.Model.Sample;

            // The view model is turned into an order entity and deleted by its key, and a false
            // result from the delete fails the save.
            if (!await sob.ClientDb.DeleteAsync(ovm.ToEntity(), sob.ClientTxn))
                throw new WP2OrderSaveException($"Failed to remove test order for sample '{sample.sampleRn}' during visit '{visit.visitId}' for patient with MRN '{patient.mrn}'");
        }

        private async Task TryRemoveMedication(SaveOperationBundle sob, SampleMedication sm)
        {
            var patient = sob.Model.Patient;
            var visit = sob.Model.Visit;
            var sample = sob.Model.Sample;

            // A false result means no medication row matched the key.
            if (!await sob.ClientDb.DeleteAsync(sm, sob.ClientTxn))
                throw new WP2OrderSaveException($"Failed to remove medication '{sm.name}' for sample '{sample.sampleRn}' during visit '{visit.visitId}' for patient with MRN '{patient.mrn}'");
        }

        #endregion

        #region Paged Lookups

        /// <summary>
        /// Searches patients by optional name, sex, MRN, SSN and birth date filters, always sorted
        /// on last name, and returns one page with the total count.
        /// </summary>
        public async Task<PagedResponse<PatientViewModel>> PagedPatientLookup(string clientId_, PatientLookupReqModel model_)
        {
            // Build Filter
            var p = new DynamicParameters();
            // WHERE 1=1 lets each filter below append its own AND clause whatever set of filters
            // is present.
            var sb = new StringBuilder(@"
SELECT * FROM patient WHERE 1=1
");

            // Trimmed values are written back onto the request model, so the caller sees them
            // trimmed after the call.
            model_.lastName = model_.lastName?.Trim();
            if (!string.IsNullOrEmpty(model_.lastName))
            {
                sb.AppendLine("AND `patient_lname` LIKE @patient_lname");
                // Matching is by prefix: any % the user typed is stripped and one is appended.
                // Example: " Smi%th " becomes "Smith%".
                p.Add("@patient_lname", model_.lastName.Replace("%", string.Empty) + "%");
            }

            model_.firstName = model_.firstName?.Trim();
            if (!string.IsNullOrEmpty(model_.firstName))
            {
                sb.AppendLine("AND `patient_fname` LIKE @patient_fname");
                p.Add("@patient_fname", model_.firstName.Replace("%", string.Empty) + "%");
            }

            model_.initial = model_.initial?.Trim();
            if (!string.IsNullOrEmpty(model_.initial))
            {
                sb.AppendLine("AND `patient_initial` LIKE @patient_initial");
                p.Add("@patient_initial", model_.initial.Replace("%", string.Empty) + "%");
            }

            model_.gender = model_.gender?.Trim();
            if (!string.IsNullOrEmpty(model_.gender))
            {
                sb.AppendLine("AND `patient_sex` = @patient_sex");
                p.Add("@patient_sex", model_.gender);
            }

            model_.mrn = model_.mrn?.Trim();
            // An empty or auto MRN adds no MRN filter.
            if (!model_.mrn.IsEmptyOrAutoRn() && model_.mrn?.Length > 0)
            {
                sb.AppendLine("AND `patient_mrn` LIKE @patient_mrn");
                p.Add("@patient_mrn", model_.mrn.Replace("%", string.Empty) + "%");
            }

            model_.ssn = model_.ssn?.Trim();
            if (!string.IsNullOrEmpty(model_.ssn))
            {
                sb.AppendLine("AND `patient_ssn` LIKE @patient_ssn");
                p.Add("@patient_ssn", model_.ssn.Replace("%", string.Empty) + "%");
            }

            // Birth date matches exactly, with no prefix match.
            if (model_.dob is not null)
            {
                sb.AppendLine("AND `patient_dob` = @patient_dob");
                p.Add("@patient_dob", model_.dob);
            }

            // Sort
            Details.ApplySort(model_, sb, field => field switch
            {
                // Default
                _ => "Patient_lname"
            });

            // The connection is per call to the tenant database and is disposed when the method
            // returns.
            using var clientDb = apidb.Client(clientId_);

            // The helper returns the total matching count along with the page rows; Skip is echoed
            // back so the grid can place the page.
            var (rowCount, items) = await clientDb.QueryAsync_WithRowCount<Patient>(sb, p, model_);

            return new PagedResponse<PatientViewModel>
            {
                Result = items.Select(r => r.ToViewModel()).ToArray(),
                Count = rowCount,
                Skip = model_.Skip
            };
        }

        /// <summary>
        /// Serves the grid's search and sort requests. Only the mapped field names reach SQL, and
        /// every other field maps to null.
        /// </summary>
        public async Task<PagedResponse<PatientViewModel>> PagedGetPatients(string clientId_, SyncfusionGridReqModel model_)
        {
            var sb = new StringBuilder(@"
SELECT * FROM patient WHERE 1=1
");

            // Search values travel as parameters and never in the SQL text.
            var p = new DynamicParameters();

            // Search
            Details.ApplySearch(model_, sb, p, field => field switch
            {
                "mrn" => new[] { "Patient_mrn" },
                "lastName" => new[] { "Patient_lname" },
                "firstName" => new[] { "Patient_fname" },
                _ => null
            });

            // Sort
            Details.ApplySort(model_, sb, field => field switch
            {
                "mrn" => "Patient_mrn",
                "firstName" => "Patient_fname",
                "lastName" => "Patient_lname",
                "initial" => "Patient_initial",
                _ => null
            });

            // Each call uses its own tenant connection, outside any save transaction.
            using var clientDb = apidb.Client(clientId_);

            var (rowCount, items) = await clientDb.QueryAsync_WithRowCount<Patient>(sb, p, model_);

            return new PagedResponse<PatientViewModel>
            {
                Result = items.Select(r => r.ToViewModel()).ToArray(),
                Count = rowCount,
                Skip = model_.Skip
            };
        }

        #endregion

        #region Patient

        /// <summary>
        /// Inserts one patient outside any transaction. An empty or auto MRN is claimed first, and
        /// the generated key is written back onto the returned model.
        /// </summary>
        public async Task<PatientViewModel> AddPatient(string clientId_, PatientViewModel model_)
        {
            try
            {
                if (model_.mrn.IsEmptyOrAutoRn())
                    model_.mrn = this.ClaimNextMrn();

                using var clientDb = apidb.Client(clientId_);

                model_.id = await clientDb.InsertAsync(model_);

                return model_;
            }
            catch (MySqlException x) when (x.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
            {
                // A duplicate-key error from MySQL is reported as an existing MRN, the same
                // exception type the order save uses.
                throw new WP2ObjectExistsException($"Patient with MRN '{model_.mrn}' already exists.");
            }
        }

        /// <summary>
        /// With idOnly_ only patient_id is selected, so the other properties keep their defaults.
        /// The result is fit for existence checks such as those in the save chain.
        /// </summary>
        public async Task<Patient> GetPatientByMrn(string clientId_, string model_, bool idOnly_ = false)
        {
            using var clientDb = apidb.Client(clientId_);

            // The selected column comes from one of two fixed literals, and the MRN itself is
            // bound as a parameter.
            return await clientDb.QueryFirstOrDefaultAsync<Patient>("SELECT " + (idOnly_ ? "patient_id" : "*") + " FROM patient WHERE patient_mrn = @mrn", new { mrn = model_ });
        }

        /// <summary>
        /// The id arrives as a string and is bound as a parameter. No match returns null.
        /// </summary>
        public async Task<Patient> GetPatientById(string clientId_, string patientId_)
        {
            using var clientDb = apidb.Client(clientId_);

            return await clientDb.QueryFirstOrDefaultAsync<Patient>("SELECT * FROM `patient` WHERE `patient_id` = @patientId", new { patientId = patientId_ });
        }

        #endregion

        #endregion
    }
}
