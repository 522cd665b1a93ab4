/*
 * Copies field values from xLab DTO types into WebPortal database types. The patient, visit,
 * visit-insurance and sample mappers fill a target object the caller passes in, and the
 * insurance-company mapper builds a new object instead. Zip codes, and the patient's phone
 * numbers, are normalized by the two helpers at the top. Race, ethnicity and relationship codes
 * are nullable ints, and mapper delegates supplied by the caller turn them into strings. Each
 * mapper overwrites every target field it assigns, including with null.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using WebPortal.Types;
using xLab.Types;

namespace WebPortal.Service.Extensions
{
    public static class xLabInteropExtensions
    {
        /// <summary>
        /// Removes every non-digit and keeps the result only if exactly ten digits remain. For
        /// example, "(808) 555-1234" becomes "8085551234", but "+1 808 555 1234" leaves eleven
        /// digits and returns null.
        /// </summary>
        public static string? SanitizePhone(string? phone_)
        {
            if (string.IsNullOrWhiteSpace(phone_))
                return null;

            var digitsOnly = new string(phone_.Where(char.IsDigit).ToArray());

            if (digitsOnly.Length != 10)
                return null;

            return digitsOnly;
        }

        /// <summary>
        /// Uses the digit count only to reject input. Null, whitespace or digit-free input such as
        /// "N/A" returns null. Any input with at least one digit is returned exactly as given, not
        /// reduced to digits, so "96813-1234" stays "96813-1234".
        /// </summary>
        public static string? SanatizeZip(string? zip_)
        {
            if (string.IsNullOrWhiteSpace(zip_))
                return null;

            var digitsOnly = new string(zip_.Where(char.IsDigit).ToArray());

            if (digitsOnly.Length == 0)
                return null;

            return zip_;
        }


        /* BEGIN of 'reverse' object map between xLabClient.Type and WebPortal Database mapping types */
        public static void ToWebPortalType(this xLab.Types.PatientDtoType? model_, WebPortal.Types.Patient target_, Func<int?, string?> raceMapper, Func<int?, string?> ethnicityMapper)
        {
            // model_ is read without a null check, so the caller must pass a non-null DTO.
            target_.Patient_mrn = model_.pt_mrn;
            target_.Patient_ssn = model_.pt_ssn;
            target_.Patient_dob = model_.pt_dob;
            target_.Patient_sex = model_.pt_sex;
            target_.Patient_maiden = model_.pt_maidenname;
            target_.Patient_lname = model_.pt_lname;
            target_.Patient_fname = model_.pt_fname;
            target_.Patient_initial = model_.pt_mi;
            // The mappers receive the raw nullable codes, including null when the source has no
            // value, and their result is stored as given.
            target_.Patient_race = raceMapper(model_.pt_race);
            target_.Patient_ethnicity = ethnicityMapper(model_.pt_ethnicgroup);
            target_.Addr1 = model_.pt_addr1;
            target_.Addr2 = model_.pt_addr2;
            target_.City = model_.pt_city;
            target_.State = model_.pt_state;
            // Because of the sanitizers, a phone number that is not exactly ten digits is stored
            // as null rather than as entered, and a zip with no digits is also stored as null.
            target_.Zip = SanatizeZip(model_.pt_zip);
            target_.Country = model_.pt_country;
            target_.Homephone = SanitizePhone(model_.pt_hphone);
            target_.Workphone = SanitizePhone(model_.pt_wphone);
            target_.Cellphone = SanitizePhone(model_.pt_cell);
            target_.Email = model_.pt_email;
            target_.Island = model_.pt_city2;
        }

        public static void ToWebPortalType(this VisitDtoType? model_, WebPortal.Types.Visit target_)
        {
            // Like the patient mapper, this one dereferences model_ directly and needs a non-null
            // DTO.
            target_.Visitid = model_.v_id;

            target_.HeightUnits = model_.v_heightunits;
            target_.WeightUnits = model_.v_weightunits;
            target_.Admitdatetime = model_.v_dtadmit;
            target_.BillingCode = model_.v_billtype;

            // Height and weight are converted with ToFormattedString, while every other field here
            // is assigned unchanged.
            target_.Height = model_.v_height.ToFormattedString();
            target_.Weight = model_.v_weight.ToFormattedString();
            target_.Room = model_.v_room;
            target_.Ward = model_.v_ward;
        }

        public static void ToWebPortalType(this xLab.Types.VisitInsuranceDtoType? model_, WebPortal.Types.VisitInsurance target_, Func<int?,string?> relationshipMapper_)
        {
            target_.glastname = model_.vins_glname;
            target_.gfirstname = model_.vins_gfname;
            target_.gmi = model_.vins_gmi;
            target_.gaddr1 = model_.vins_gaddr1;
            target_.gaddr2 = model_.vins_gaddr2;
            target_.gcity = model_.vins_gcity;
            target_.gstate = model_.vins_gstate;
            // Only the guarantor zip is sanitized. The policy and group numbers below are copied
            // as is.
            target_.gzip = SanatizeZip(model_.vins_gzip);
            // The same relationshipMapper_ converts the guarantor, primary and secondary
            // relationship codes, so it must handle any code that can appear in any of the three.
            target_.grelationship = relationshipMapper_(model_.vins_grelationship);
            target_.workmanscomp = model_.vins_workmanscomp;
            target_.pinsid = model_.vins_pinsurance;
            target_.pgroupnumber = model_.vins_pgroup;
            target_.pplancode = model_.vins_pplancode;
            target_.ppolicynumber = model_.vins_ppolicy;
            target_.pfirstname = model_.vins_pfname;
            target_.plastname = model_.vins_plname;
            target_.pmi = model_.vins_pmi;
            target_.prelationship = relationshipMapper_(model_.vins_prelationship);
            target_.sinsid = model_.vins_sinsurance;
            target_.sgroupnumber = model_.vins_sgroup;
            target_.splancode = model_.vins_splancode;
            target_.spolicynumber = model_.vins_spolicy;
            target_.sfirstname = model_.vins_sfname;
            target_.slastname = model_.vins_slname;
            target_.smi = model_.vins_smi;
            target_.srelationship = relationshipMapper_(model_.vins_srelationship);
        }


        public static void ToWebPortalType(this xLab.Types.SampleDtoType? model_, WebPortal.Types.Sample target_)
        {
            // The DTO's accession number becomes the sample's Sample_id.
            target_.Sample_id = model_.s_accno;
            target_.Placer = model_.s_placersample;
            target_.Filler = model_.s_fillersample;
            target_.Fasting = model_.s_fasting;
            target_.Status = model_.s_status;
            target_.Dtcollected = model_.s_dtcollected;
            target_.Dtordered = model_.s_dtordered;
        }

        public static WebPortal.Types.InsuranceCompany ToWebPortalType(this InsuranceCompanyDtoType? model_)
        {
            // Unlike the other mappers, this one returns a new InsuranceCompany instead of filling
            // a target. Only the zip is sanitized, while phone and fax are copied unchanged.
            return new WebPortal.Types.InsuranceCompany
            {
                Name = model_.ins_name,
                Addr1 = model_.ins_addr1,
                Addr2 = model_.ins_addr2,
                City = model_.ins_city,
                State = model_.ins_state,
                Zip = SanatizeZip(model_.ins_zip),
                Phone = model_.ins_phone,
                Fax = model_.ins_fax,
                Contact = model_.ins_contact,
                CarrierCode = model_.ins_carriercode
            };
        }
        /* END of 'reverse' object map between xLabClient.Type and WebPortal Database mapping types */
    }
}
