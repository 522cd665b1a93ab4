using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WebPortal.Service.Extensions;
using WebPortal.Types;
using xLab.Types;
using Dapper;

namespace WebPortal.Services
{
    public partial class ApiService
    {
        #region xLab Plugin Extensions Methods
        public async Task<string> GetLorvolixBaseUrl()
        {
            // Reads from the shared xLab database, not from a per-client database.
            using (MySqlConnection db = apidb.xLab)
            {
                string sql = @"SELECT * FROM xdataserver WHERE xds_name = 'LORVOLIX-API'";
                
                xDataServerDto xServer = await db.QueryFirstOrDefaultAsync<xDataServerDto>(sql);

                // A missing server row gives an empty string instead of a URL, so callers must
                // check for that before using the result.
                if (xServer == null)
                {
                    return string.Empty;
                }

                return $"https://{xServer.xds_ip}:{xServer.xds_port}/api/lorvolix/";
            }
        }

        /// <summary>
        ///     Generate an Authentication Token for verifying BC requests
        ///     
        ///     Tokens are stored in our lorvolix_tokens table for verification
        /// </summary>
        /// <returns></returns>
        public async Task<string> GenerateLorvolixAuthToken(string clientId_)
        {
            // 32 random bytes give a 44-character Base64 token.
            byte[] tokenBytes = new byte[32];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(tokenBytes);
            }
            string token = Convert.ToBase64String(tokenBytes);

            using (MySqlConnection clientDb = apidb.Client(clientId_))
            {
                // The token is stored so that incoming requests can be checked against it. The
                // insert result is not checked.
                string sql = @"INSERT INTO lorvolix_tokens (`token`) VALUES (@token);";

                // store the token in the lorvolix_tokens table for decoding of signed bi-directional requests
                await clientDb.ExecuteAsync(sql, new { token = token });

                return token;
            }
        }

        /// <summary>
        /// The lookup lists are loaded once and passed to each step. Steps may append new rows, and
        /// MapVisitInsurance reads Visits[0], which MapVisit creates, so the order of the calls
        /// matters. Every step runs, and only MapPatient's result is returned.
        /// </summary>
        public async Task<bool> MapXlabToMaster(MasterPatientObject MpObj, PatientDtoType xLabPatient, string clientId_)
        {
            //
            // We have a search found a patient - we need to fetch all mapping
            // resources now in order to create the mapping between the
            // BC Schema xLabPatient and out local schema Visit.Patient
            List<SysTest> sysTests = await GetSysTests(clientId_);
            List<Icd> sysIcds = await GetIcds(clientId_);
            List<BillingType> sysBillingTypes = await GetBillingTypes(clientId_);
            List<Medication> sysMedications = await GetMedications(clientId_);
            List<InsuranceCompany> sysInsuranceCompanies = await GetInsuranceCompanies(clientId_);

            List<PhysicianViewModel> sysPhysicians = await GetPhysiciansInternal(clientId_);
            List<UserViewModel> sysUsers = await GetUsersInternal(clientId_);
            List<Race> races = await GetRaces(clientId_);
            List<XLabEthnicGroup> xLabEthnicGroups = await GetXLabEthnicGroups();

            bool patientMapped = await MapPatient(sysPhysicians, sysUsers, MpObj, xLabPatient, races, xLabEthnicGroups, clientId_);
            await MapVisit(sysBillingTypes, MpObj, xLabPatient, clientId_);
            await MapVisitInsurance(sysInsuranceCompanies, MpObj, xLabPatient, clientId_);
            await MapSample(sysPhysicians, sysUsers, MpObj, xLabPatient, clientId_);
            await MapMedications(sysMedications, MpObj, xLabPatient, clientId_);
            await MapOrder(sysPhysicians, sysTests, sysIcds, sysUsers, MpObj, xLabPatient, clientId_);

            return patientMapped;
        }

        public async Task<bool> MapPatient(List<PhysicianViewModel> sysPhysicians, List<UserViewModel> sysUsers, 
            MasterPatientObject MpObj, PatientDtoType xLabPatient, List<Race> races_, List<XLabEthnicGroup> xLabEthnicGroups_, string clientId_)
        {
            //
            // Explicit mapping method used to ensure additional nullable
            // child objects are explicitly defined
            xLabPatient.ToWebPortalType(MpObj.Patient, 
                (idx) => races_.FirstOrDefault(r => r.idx == idx)?.code,
                (xlIdx) => xLabEthnicGroups_.FirstOrDefault(r => r.e_idx == xlIdx)?.e_code);

            //
            // primaryphysician mapping, pworder.phynameord will be checked
            // in the Order operation - not visit
            if (xLabPatient.pt_primaryphysician != null)
            {
                // With no physician returned, xphy is null and the physician mapping is skipped.
                var plist = await xLab_PhysicianAsync((int)xLabPatient.pt_primaryphysician);

                var xphy = plist.FirstOrDefault();

                if (xphy != null)
                {
                    // Handle User and Physician sync/add
                    if (await TryAddPhysician(sysPhysicians, xphy, xLabPatient, clientId_) != null)
                    {
                        PhysicianViewModel entity =  sysPhysicians.Find(p => p.code == xphy.doc_code);

                        await GetOrAddPhysicianAsUser(sysUsers, entity.code, xLabPatient.pt_primaryphysician, clientId_);
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            // Existing patients are changed to Dirty so the later save issues an UPDATE. New
            // records keep their New status.
            if (MpObj.Patient.recordstatus == "Existing")
            {
                // Mark as Dirty so it gets flagged for update
                MpObj.Patient.recordstatus = "Dirty";
            }

            return true;
        }

        public async Task<bool> MapVisit(List<BillingType> sysBillingTypes, MasterPatientObject MpObj, PatientDtoType xLabPatient, string clientId)
        {
            Visit visit;
            //
            // Mapping without a visit is going ot be a NEW visit and VisitInsurance
            // we don't handle existing visits just yet
            if (MpObj.Patient.Visits == null || MpObj.Patient.Visits.Count == 0)
            {
                visit = new Visit();

                (MpObj.Patient.Visits ??= new List<Visit>()).Add(visit);
            }
            else
            {
                //
                // If we have a visit with a valid VRNx
                visit = MpObj.Patient.Visits[0];
            }

            //
            // CURSOR~VISIT,VISITNO
            xLabPatient.visit.ToWebPortalType(visit);

            //
            // Finally we can map the BillingType (single cursor BC-only)
            var xlBillingType = sysBillingTypes.Find(b => b.code == xLabPatient.visit.bt_code);

            //
            // If there is no billingtype we need to insert it to the lookup table
            if (xlBillingType == null)
            {
                // The new billing type's idx is read straight after the insert, so
                // InsertBillingType has to fill it in for BillingCode to be correct.
                xlBillingType = new BillingType() { code = xLabPatient.visit.bt_code, desc = xLabPatient.visit.bt_desc };
                await InsertBillingType(clientId, xlBillingType);
            }

            visit.BillingCode = xlBillingType.idx;

            if (visit.recordstatus == "Existing")
            {
                visit.recordstatus = "Dirty";
            }

            return true;
        }

        //
        // Map xLab BC Vins_(p|s)insurance -> InsuranceCompany for primary/secondary
        public async Task<bool> MapVisitInsurance(List<InsuranceCompany> sysInsuranceCompanies, MasterPatientObject MpObj, PatientDtoType xLabPatient, string clientId)
        {
            // This assumes MapVisit has already ensured that there is at least one visit.
            Visit visit = MpObj.Patient.Visits[0];

            List<Relationship> rels = await GetRelationships(clientId);
            
            //
            // VisitInsurance isn't populated within visit_query
            //
            if (xLabPatient.visit.VisitInsurance == null)
                xLabPatient.visit.VisitInsurance = new VisitInsuranceDtoType();

            //
            // Map visit insurance columns
            xLabPatient.visit.VisitInsurance.ToWebPortalType(visit.VisitInsurance,
                idx => rels.FirstOrDefault(r => r.idx == idx)?.Code);

            InsuranceCompany entity;

            // Insurers are matched by carrier code. An unknown carrier is fetched from xLab using
            // the pinsurance id and added locally before its Idx is used.
            if (xLabPatient.visit.VisitInsurance.vins_pinsurance != null)
            {
                entity = sysInsuranceCompanies.Find(i => i.CarrierCode == xLabPatient.visit.VisitInsurance.primarycarrier);

                // add new insurance
                if (entity == null)
                {
                    var xlInsurer = await xLab_InsuranceCompany((int)xLabPatient.visit.VisitInsurance.vins_pinsurance);

                    entity = xlInsurer[0].ToWebPortalType();

                    await AddInsuranceCompany(clientId, entity);
                }

                visit.VisitInsurance.pinsid = entity.Idx;
            }

            // Only set this if we have idx
            if (xLabPatient.visit.VisitInsurance.vins_sinsurance != null)
            {
                entity = sysInsuranceCompanies.Find(i => i.CarrierCode == xLabPatient.visit.VisitInsurance.secondarycarrier);

                // add new insurance
                if (entity == null)
                {
                    var xlInsurer = await xLab_InsuranceCompany((int)xLabPatient.visit.VisitInsurance.vins_sinsurance);

                    entity = xlInsurer[0].ToWebPortalType();

                    await AddInsuranceCompany(clientId, entity);
                }

                visit.VisitInsurance.sinsid = entity.Idx;
            }

            // Mark for update
            if (visit.VisitInsurance.recordstatus == "Existing")
            {
                visit.VisitInsurance.recordstatus = "Dirty";
            }

            return true;
        }
        #endregion
    }
}
