-- The tenant (client) database of the web portal: one per tenant, named client_prefix + tenant id.
-- The tables and columns 008_WebPortalServices reads and writes (its SQL and its Dapper.Contrib
-- models in src/Types). UNIQUE keys are those whose DuplicateKeyEntry the code turns into
-- WP2ObjectExistsException.
CREATE TABLE IF NOT EXISTS patient (
  patient_id INT AUTO_INCREMENT PRIMARY KEY,
  patient_id_uuid VARCHAR(36),
  patient_mrn VARCHAR(20),
  patient_lname VARCHAR(50),
  patient_fname VARCHAR(50),
  patient_initial VARCHAR(5),
  patient_maiden VARCHAR(50),
  patient_sex VARCHAR(10),
  patient_ssn VARCHAR(11),
  patient_dob DATETIME,
  patient_race VARCHAR(10),
  patient_ethnicity VARCHAR(10),
  visits INT,
  addr1 VARCHAR(100),
  addr2 VARCHAR(100),
  city VARCHAR(50),
  state VARCHAR(20),
  zip VARCHAR(15),
  country VARCHAR(50),
  homephone VARCHAR(25),
  workphone VARCHAR(25),
  cellphone VARCHAR(25),
  email VARCHAR(100),
  island VARCHAR(50),
  lastmodified DATETIME,
  UNIQUE KEY (patient_mrn)
);

CREATE TABLE IF NOT EXISTS visit (
  idx INT AUTO_INCREMENT PRIMARY KEY,
  patientid INT NOT NULL,
  patient_mrn VARCHAR(20),
  visitid VARCHAR(20),
  admitdatetime DATETIME,
  dt_visit DATETIME,
  createdatetime DATETIME DEFAULT CURRENT_TIMESTAMP,
  billingcode INT,
  height VARCHAR(10),
  heightunits VARCHAR(10),
  weight VARCHAR(10),
  weightunits VARCHAR(10),
  room VARCHAR(20),
  ward VARCHAR(20),
  sid INT,
  insurance INT,
  lastmodified DATETIME,
  KEY (patientid),
  KEY (visitid)
);

CREATE TABLE IF NOT EXISTS visitinsurance (
  idx INT AUTO_INCREMENT PRIMARY KEY,
  visit INT NOT NULL,
  pinsid INT,
  pgroupnumber VARCHAR(30),
  pplancode VARCHAR(30),
  ppolicynumber VARCHAR(30),
  plastname VARCHAR(50),
  pfirstname VARCHAR(50),
  pmi VARCHAR(5),
  prelationship VARCHAR(10),
  sinsid INT,
  sgroupnumber VARCHAR(30),
  splancode VARCHAR(30),
  spolicynumber VARCHAR(30),
  slastname VARCHAR(50),
  sfirstname VARCHAR(50),
  smi VARCHAR(5),
  srelationship VARCHAR(10),
  glastname VARCHAR(50),
  gfirstname VARCHAR(50),
  gmi VARCHAR(5),
  gaddr1 VARCHAR(100),
  gaddr2 VARCHAR(100),
  gcity VARCHAR(50),
  gstate VARCHAR(20),
  gzip VARCHAR(15),
  grelationship VARCHAR(10),
  workmanscomp TINYINT(1),
  lastmodified DATETIME,
  KEY (visit)
);

CREATE TABLE IF NOT EXISTS sample (
  sid INT AUTO_INCREMENT PRIMARY KEY,
  sample_id VARCHAR(20),
  patient_id INT,
  visit_id INT,
  patient_mrn VARCHAR(20),
  visit_rn VARCHAR(20),
  status VARCHAR(2),
  placer VARCHAR(30),
  filler VARCHAR(30),
  fasting TINYINT(1),
  dtcollected DATETIME,
  collectedby INT,
  dtordered DATETIME,
  orderedby INT,
  ordering_provider INT,
  dtsent DATETIME,
  reviewed TINYINT(1) NOT NULL DEFAULT 0,
  dt_reviewed DATETIME,
  dt_reported DATETIME,
  lastmodified DATETIME,
  KEY (sample_id),
  KEY (visit_id),
  KEY (patient_id)
);

CREATE TABLE IF NOT EXISTS medications (
  idx INT AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(100),
  UNIQUE KEY (name)
);

CREATE TABLE IF NOT EXISTS sample_meds (
  idx INT AUTO_INCREMENT PRIMARY KEY,
  sid INT NOT NULL,
  med_idx INT NOT NULL,
  hrs INT,
  KEY (sid)
);

CREATE TABLE IF NOT EXISTS systests (
  ts_id INT AUTO_INCREMENT PRIMARY KEY,
  ts_code VARCHAR(20),
  ts_name VARCHAR(100),
  ts_instructions VARCHAR(255),
  ts_container VARCHAR(50),
  ts_visible TINYINT(1) NOT NULL DEFAULT 1,
  ts_order INT,
  ts_supports_priority TINYINT(1),
  ts_requires_approval TINYINT(1),
  KEY (ts_code)
);

CREATE TABLE IF NOT EXISTS systest_priority (
  code VARCHAR(10) PRIMARY KEY,
  `desc` VARCHAR(50)
);

CREATE TABLE IF NOT EXISTS orders (
  order_id INT AUTO_INCREMENT PRIMARY KEY,
  sample_sid INT NOT NULL,
  test INT,
  status VARCHAR(2),
  priority VARCHAR(10),
  fasting TINYINT(1),
  ordering_provider INT,
  requestor_identifier INT,
  requested_timestamp DATETIME,
  collector_identifier INT,
  collected_timestamp DATETIME,
  received_timestamp DATETIME,
  KEY (sample_sid)
);

CREATE TABLE IF NOT EXISTS icd (
  idx INT AUTO_INCREMENT PRIMARY KEY,
  code VARCHAR(10),
  description VARCHAR(255),
  UNIQUE KEY (code)
);

CREATE TABLE IF NOT EXISTS order_icd (
  idx INT AUTO_INCREMENT PRIMARY KEY,
  oid INT NOT NULL,
  sid INT NOT NULL,
  icd_idx INT NOT NULL,
  KEY (sid, oid)
);

CREATE TABLE IF NOT EXISTS physicians (
  physician_id INT AUTO_INCREMENT PRIMARY KEY,
  physician_code VARCHAR(20),
  physician_upin VARCHAR(20),
  physician_lname VARCHAR(50),
  physician_fname VARCHAR(50),
  physician_mname VARCHAR(50),
  enabled TINYINT(1) NOT NULL DEFAULT 1,
  UNIQUE KEY (physician_code),
  UNIQUE KEY (physician_upin)
);

CREATE TABLE IF NOT EXISTS `user` (
  user_id INT AUTO_INCREMENT PRIMARY KEY,
  user_code VARCHAR(20),
  user_fname VARCHAR(50),
  user_lname VARCHAR(50),
  full_name VARCHAR(100),
  username VARCHAR(50),
  password VARCHAR(255),
  action_name VARCHAR(100),
  enabled TINYINT(1) NOT NULL DEFAULT 1,
  permissions BIGINT NOT NULL DEFAULT 0,
  UNIQUE KEY (user_code),
  UNIQUE KEY (username)
);

CREATE TABLE IF NOT EXISTS navstrip (
  idx INT AUTO_INCREMENT PRIMARY KEY,
  Name VARCHAR(50),
  Url VARCHAR(255),
  Parent INT NOT NULL DEFAULT 0,
  `Order` INT NOT NULL DEFAULT 0,
  Permission BIGINT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS param (
  idx INT AUTO_INCREMENT PRIMARY KEY,
  module_name VARCHAR(50) NOT NULL,
  name VARCHAR(50) NOT NULL,
  value VARCHAR(255),
  KEY (module_name, name)
);

CREATE TABLE IF NOT EXISTS requiredfields (
  fdto VARCHAR(50) NOT NULL,
  field VARCHAR(50) NOT NULL,
  required TINYINT(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (fdto, field)
);

CREATE TABLE IF NOT EXISTS insurance (
  idx INT AUTO_INCREMENT PRIMARY KEY,
  carriercode VARCHAR(20),
  name VARCHAR(100),
  addr1 VARCHAR(100),
  addr2 VARCHAR(100),
  city VARCHAR(50),
  state VARCHAR(20),
  zip VARCHAR(15),
  phone VARCHAR(25),
  fax VARCHAR(25),
  contact VARCHAR(100),
  UNIQUE KEY (carriercode)
);

CREATE TABLE IF NOT EXISTS billingtype (
  idx INT AUTO_INCREMENT PRIMARY KEY,
  code VARCHAR(10),
  `desc` VARCHAR(100)
);

CREATE TABLE IF NOT EXISTS race (
  idx INT AUTO_INCREMENT PRIMARY KEY,
  code VARCHAR(10),
  description VARCHAR(100)
);

CREATE TABLE IF NOT EXISTS ethnicgroup (
  idx INT AUTO_INCREMENT PRIMARY KEY,
  code VARCHAR(10),
  description VARCHAR(100)
);

CREATE TABLE IF NOT EXISTS relationship (
  idx INT AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(10),
  Description VARCHAR(100)
);

CREATE TABLE IF NOT EXISTS homepage (
  idx INT AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(50),
  url VARCHAR(255)
);

CREATE TABLE IF NOT EXISTS lorvolix_tokens (
  token VARCHAR(64) PRIMARY KEY
);

-- Counters that GetAutoNumber/ClaimNextSampleRn claim from (e.g. name 'ACCNO').
CREATE TABLE IF NOT EXISTS autonumber (
  name VARCHAR(20) PRIMARY KEY,
  value BIGINT NOT NULL
);
