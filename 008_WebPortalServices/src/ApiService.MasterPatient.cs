/*
 * Saves a patient record graph in one client-database transaction. The graph covers patients,
 * their visits, visit insurance and samples, plus the test orders in the request. Before writing a
 * patient that already exists, the stored lastmodified values are compared with the submitted
 * ones; a mismatch rolls everything back and returns a conflict error. New rows get their ids from
 * the inserts, and child rows missing a parent id inherit it from the row just saved, so saving
 * has to run parent first. After commit, a query is sent through lorvolix_ for the first sample of
 * each patient's first visit, but only when no order errors were collected. The method reports
 * problems as a list of SaveUpdateError, and an empty list means success.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Newtonsoft.Json;
using WebPortal.Types;
using xLab.Types;
using DataGridColumn = WebPortal.Types.DataGridColumn;

using WebPortal.Services;

namespace WebPortal.Services
{
    public partial class ApiService
    {
        public async Task<List<SaveUpdateError>> SaveMasterPatient(
            string clientId_, 
            MasterPatientObject mpo_,
            LorvolixHttpClient lorvolix_)
        {
            var cts = new CancellationTokenSource();
            
            var errorList = new List<SaveUpdateError>();
            
            try
            {
                // Every row touched by this save gets the same timestamp, and clients must send it
                // back unchanged for the concurrency check to pass on the next save.
                var utcNow = DateTime.UtcNow;
                var (clientDb, clientTxn) = await apidb.ClientTransaction(clientId_, cts.Token);
                try
                {
                    // Update the patient record(s)...
                    foreach (var p in mpo_.Patients)
                    {
                        var sql = new StringBuilder();
                        // Each required column adds an IS NOT NULL condition. A stored patient
                        // with any required column still empty is therefore not found, and its
                        // concurrency check is skipped.
                        foreach (var col in p.AllColumns().Cast<DataGridColumn>().Where(c => c.IsRequired))
                            sql.AppendLine($"AND `{col.ColumnName}` IS NOT NULL");

                        var origPatient = await clientDb.QueryFirstOrDefaultAsync<Patient>(
                            $"SELECT * FROM `patient` WHERE `patient_id_uuid` = @p1 {sql}", 
                            new
                            {
                                p1 = p.PatientIdUuid,
                            }, clientTxn);

                        // A stored row with patient_id 0 counts as not found, so it is not
                        // compared.
                        if (origPatient != null && origPatient.patient_id != 0)
                        {
                            // On a conflict the rollback happens here; the finally block then
                            // finds no open transaction and only closes the connection.
                            if (!CheckLastModified(origPatient, p, errorList))
                            {
                                await clientTxn.RollbackAsync(cts.Token);
                                return errorList;
                            }
                        }
                        
                        // The new timestamp is set before the write so that it is stored along
                        // with the row.
                        p.lastmodified = utcNow;
                        
                        // A zero or negative id marks a new patient. The identity returned by
                        // InsertAsync is kept on p so that the visits, samples and orders below
                        // can point to it.
                        if (p.patient_id <= 0)
                            p.patient_id = await clientDb.InsertAsync(p, clientTxn);
                        else
                            await clientDb.UpdateAsync(p, clientTxn);
                    
                        // Update the visit record(s)...
                        if (p.Visits.Count > 0)
                        {
                            foreach (var v in p.Visits)
                            {
                                // Visits follow the same rule: a missing patient id is taken from
                                // the parent, and a visit id of zero or less means insert.
                                v.lastmodified = utcNow;
                                
                                if (v.patient_id <= 0)
                                    v.patient_id = p.patient_id;
                                
                                if (v.visit_id <= 0)
                                    v.visit_id = await clientDb.InsertAsync(v, clientTxn);
                                else
                                    await clientDb.UpdateAsync(v, clientTxn);
                                
                                if (v.VisitInsurance != null)
                                {
                                    v.VisitInsurance.lastmodified = utcNow;
                                    
                                    // Insurance takes its visit id from the visit just saved when
                                    // it has none; an idx of zero means the row is new.
                                    if (v.VisitInsurance.visit_id == 0)
                                        v.VisitInsurance.visit_id = v.visit_id;
                                
                                    if (v.VisitInsurance.idx == 0)
                                        v.VisitInsurance.idx = await clientDb.InsertAsync(v.VisitInsurance, clientTxn);
                                    else
                                        await clientDb.UpdateAsync(v.VisitInsurance, clientTxn);
                                }
                                
                                // Update the sample record(s)...
                                foreach (var s in v.Samples)
                                {
                                    // A sample with a zero patient id or visit id gets them from
                                    // the patient and visit being saved. A sample with sid zero is
                                    // inserted and gets its new id from the insert.
                                    s.lastmodified = utcNow;
                                    
                                    if (s.patient_id == 0)
                                        s.patient_id = p.patient_id;
                                
                                    if (s.visit_id == 0)
                                        s.visit_id = v.visit_id;
                                
                                    if (s.sid == 0)
                                        s.sid = await clientDb.InsertAsync(s, clientTxn);
                                    else
                                    {
                                        await clientDb.UpdateAsync(s, clientTxn);
                                    }
                                }
                            }
                        }
                        else
                        {
                            /*!
                             * Create a visit for this patient - this will be required
                             * by the LORVOLIX to record the rest of the data.
                            */
                            p.Visits.Add(new Visit
                            {
                                patient_id = p.patient_id,
                                visit_id = await clientDb.InsertAsync(new Visit { 
                                    patient_id = p.patient_id,
                                    lastmodified = utcNow
                                }, clientTxn),
                                dt_visit = utcNow
                            });
                        } //* p.Visits.Count
                    
                        // ??= only fills tests whose OrderedFor is still null. With two patients,
                        // every test without a name gets the first patient's name, and the second
                        // pass changes nothing.
                        mpo_.Tests?.ForEach(t => t.OrderedFor ??= p.RealName);
                    
                        // Update the orders and results...
                        var updated_orders = await clientDb.UpdateTestOrders(clientTxn, p, mpo_.Tests);
                        
                        // Each entry of the result is a group of errors; the groups are flattened
                        // into errorList. They do not stop the loop or the commit below.
                        updated_orders?.ForEach(r =>
                        {
                            foreach (var e in r)
                                errorList.Add(e);
                        });
                    }

                    // The commit runs even when order updates reported errors, so rows saved up to
                    // that point are kept.
                    await clientTxn.CommitAsync(cts.Token);
                }
                finally
                {
                    // Connection is null once the transaction has been committed or rolled back,
                    // so this only rolls back after an exception.
                    if (clientTxn?.Connection != null)        
                        await clientTxn.RollbackAsync();
                
                    if (clientDb != null)
                        await clientDb.CloseAsync();
                }
                
                // Order errors skip the relay step; the rows are already committed.
                if (errorList.Count > 0) 
                    return errorList;
                
                #region Sending to relay
                
                // Visits[0] exists for every patient, because a patient that arrived without
                // visits got one created above. A first visit with no samples contributes no id,
                // since Take(1) on an empty list yields nothing.
                var sampleIds = mpo_.Patients.SelectMany(x=>x.Visits[0].Samples.Take(1)).Select(s=>s.sample_id).ToList();
                foreach (var sampleId in sampleIds)
                {
                    try
                    {
                        // Each send is tried on its own, so one failure is logged and the
                        // remaining sample ids are still sent.
                        await lorvolix_.SendAPQuery(sampleId, cts.Token);
                    }
                    catch (Exception ex)
                    {
                        log.LogError(ex.Message);
                    }
                }
                #endregion

                return errorList;
            }
            catch (Exception ex) when (!(ex is WP2Exception))
            {
                log.LogError(ex.Message);
                
                // Non-WP2 exceptions, including those from the transaction block, are logged and
                // returned as a single error entry; WP2 exceptions propagate to the caller.
                return new List<SaveUpdateError>
                {
                    new SaveUpdateError { 
                        ErrorCode = (int)GeneralErrorCode.Exception, 
                        ErrorText = ex.Message 
                    }
                };
            }
        }
        
        /// <summary>
        /// Check the 'lastModified' date from each model as compared to the current lastModified
        /// value in the database.
        /// This is to ensure, the referenced records are not modified by other 
        /// users when the current user is editing it at the same instance.
        /// </summary>
        /// <param name="origPatient"></param>
        /// <param name="currentPatient"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        private bool CheckLastModified(Patient origPatient, Patient currentPatient, 
            List<SaveUpdateError> errors)
        {
            /*
             * Check for patient record
             */
            if (origPatient.lastmodified != currentPatient.lastmodified)
            {
                // Error code 2 is used for every concurrency conflict, and FieldName says which
                // record differed.
                errors.Add(new SaveUpdateError
                {
                    ErrorCode = 2,
                    FieldName = "Patient",
                    ErrorText = "Patient record has been modified by another user"
                });

                // The check stops at the first mismatch, so at most one error is added per call.
                return false;
            }

            // Only the first visit, its insurance and its first sample are compared; further
            // visits and samples are not checked.
            if (origPatient.Visits.Count > 0)
            {
                /*
                 * Check for visit record
                 */
                if (origPatient.Visits[0].lastmodified != currentPatient.Visits[0].lastmodified)
                {
                    errors.Add(new SaveUpdateError
                    {
                        ErrorCode = 2,
                        FieldName = "Visit",
                        ErrorText = "PVisit record has been modified by another user"
                    });

                    return false;
                }

                /*
                 * Check for visitinsurance record
                 */
                if (origPatient.Visits[0].VisitInsurance != null
                    && origPatient.Visits[0].VisitInsurance.lastmodified != 
                    currentPatient.Visits[0].VisitInsurance.lastmodified)
            {
                // Insurance is compared only when the stored visit has an insurance row.
                errors.Add(new SaveUpdateError
                {
                    ErrorCode = 2,
                    FieldName = "VisitInsurance",
                    ErrorText = "VisitInsurance record has been modified by another user"
                });

                return false;
            }

                /*
                 * Check for sample record
                 */
                if (origPatient.Visits[0].Samples.Count > 0 
                    && origPatient.Visits[0].Samples[0].lastmodified != currentPatient.Visits[0].Samples[0].lastmodified)
            {
                // The sample check compares the first sample of the stored first visit with the
                // first submitted sample.
                errors.Add(new SaveUpdateError
                {
                    ErrorCode = 2,
                    FieldName = "Sample",
                    ErrorText = "Sample record has been modified by another user"
                });

                return false;
            }
                
                
            }

            // If we got here - It's SAFE to save the records...
            return true;
        }
    }
}
