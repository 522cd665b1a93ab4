-- Stand-in for the maker's LIS (xLab) database: the tables and columns that 008_WebPortalServices'
-- interop reads and writes through apidb.xLab (see the DTOs in Types/).
CREATE TABLE IF NOT EXISTS patient (
  pt_id INT AUTO_INCREMENT PRIMARY KEY,
  pt_mrn VARCHAR(20) NOT NULL,
  pt_ssn VARCHAR(11),
  pt_dob DATETIME,
  pt_sex VARCHAR(10),
  pt_maidenname VARCHAR(50),
  pt_lname VARCHAR(50),
  pt_fname VARCHAR(50),
  pt_mi VARCHAR(5),
  pt_race INT,
  pt_ethnicgroup INT,
  pt_addr1 VARCHAR(100),
  pt_addr2 VARCHAR(100),
  pt_city VARCHAR(50),
  pt_city2 VARCHAR(50),
  pt_state VARCHAR(20),
  pt_zip VARCHAR(15),
  pt_country VARCHAR(50),
  pt_hphone VARCHAR(25),
  pt_wphone VARCHAR(25),
  pt_cell VARCHAR(25),
  pt_email VARCHAR(100),
  pt_primaryphysician INT,
  KEY (pt_mrn)
);

CREATE TABLE IF NOT EXISTS racestatic (
  sr_idx INT AUTO_INCREMENT PRIMARY KEY,
  sr_code VARCHAR(10)
);

CREATE TABLE IF NOT EXISTS ethnicgroup (
  e_idx INT AUTO_INCREMENT PRIMARY KEY,
  e_code VARCHAR(10),
  e_desc VARCHAR(100)
);

CREATE TABLE IF NOT EXISTS visit (
  v_id VARCHAR(20) PRIMARY KEY,
  v_dtadmit DATETIME,
  v_billtype INT,
  v_height DECIMAL(8,2),
  v_heightunits VARCHAR(10),
  v_weight DECIMAL(8,2),
  v_weightunits VARCHAR(10),
  v_room VARCHAR(20),
  v_ward VARCHAR(20)
);

CREATE TABLE IF NOT EXISTS billingtype (
  bt_id INT AUTO_INCREMENT PRIMARY KEY,
  bt_code VARCHAR(10),
  bt_description VARCHAR(100)
);

CREATE TABLE IF NOT EXISTS visitins (
  vins_vid VARCHAR(20) PRIMARY KEY,
  vins_glname VARCHAR(50),
  vins_gfname VARCHAR(50),
  vins_gmi VARCHAR(5),
  vins_gaddr1 VARCHAR(100),
  vins_gaddr2 VARCHAR(100),
  vins_gcity VARCHAR(50),
  vins_gstate VARCHAR(20),
  vins_gzip VARCHAR(15),
  vins_grelationship INT,
  vins_workmanscomp TINYINT(1),
  vins_pinsurance INT,
  vins_pgroup VARCHAR(30),
  vins_pplancode VARCHAR(30),
  vins_ppolicy VARCHAR(30),
  vins_pfname VARCHAR(50),
  vins_plname VARCHAR(50),
  vins_pmi VARCHAR(5),
  vins_prelationship INT,
  vins_sinsurance INT,
  vins_sgroup VARCHAR(30),
  vins_splancode VARCHAR(30),
  vins_spolicy VARCHAR(30),
  vins_sfname VARCHAR(50),
  vins_slname VARCHAR(50),
  vins_smi VARCHAR(5),
  vins_srelationship INT
);

CREATE TABLE IF NOT EXISTS insurance (
  ins_id INT AUTO_INCREMENT PRIMARY KEY,
  ins_carriercode VARCHAR(20),
  ins_name VARCHAR(100),
  ins_addr1 VARCHAR(100),
  ins_addr2 VARCHAR(100),
  ins_city VARCHAR(50),
  ins_state VARCHAR(20),
  ins_zip VARCHAR(15),
  ins_phone VARCHAR(25),
  ins_fax VARCHAR(25),
  ins_contact VARCHAR(100),
  KEY (ins_carriercode)
);

CREATE TABLE IF NOT EXISTS samples (
  s_id INT AUTO_INCREMENT PRIMARY KEY,
  s_accno VARCHAR(20) NOT NULL,
  s_placersample VARCHAR(30),
  s_fillersample VARCHAR(30),
  s_fasting TINYINT(1),
  s_status VARCHAR(2),
  s_dtcollected DATETIME,
  s_dtordered DATETIME,
  s_dtreceived DATETIME,
  s_bycollected INT,
  s_byordered INT,
  s_orderphysician INT,
  KEY (s_accno)
);

CREATE TABLE IF NOT EXISTS users (
  UID INT AUTO_INCREMENT PRIMARY KEY,
  ucode VARCHAR(20),
  UFname VARCHAR(50),
  ULname VARCHAR(50),
  ULogin VARCHAR(50),
  UPassword VARCHAR(100)
);

CREATE TABLE IF NOT EXISTS physicians (
  doc_id INT AUTO_INCREMENT PRIMARY KEY,
  doc_code VARCHAR(20),
  doc_upin VARCHAR(20),
  doc_lname VARCHAR(50),
  doc_fname VARCHAR(50),
  doc_middlename VARCHAR(50),
  doc_password VARCHAR(100)
);

CREATE TABLE IF NOT EXISTS medication (
  pmed_idx INT AUTO_INCREMENT PRIMARY KEY,
  pmed_name VARCHAR(100)
);

CREATE TABLE IF NOT EXISTS sampledrug (
  sd_id INT AUTO_INCREMENT PRIMARY KEY,
  sd_sid INT NOT NULL,
  sd_mid INT,
  sd_hrs INT,
  KEY (sd_sid)
);

CREATE TABLE IF NOT EXISTS results (
  r_id INT AUTO_INCREMENT PRIMARY KEY,
  r_sid INT NOT NULL,
  r_status VARCHAR(2),
  KEY (r_sid)
);

CREATE TABLE IF NOT EXISTS containerstatic (
  cs_id INT AUTO_INCREMENT PRIMARY KEY,
  cs_name VARCHAR(50),
  cs_notes VARCHAR(255)
);

CREATE TABLE IF NOT EXISTS teststatic (
  ts_id INT AUTO_INCREMENT PRIMARY KEY,
  ts_code VARCHAR(20),
  ts_name VARCHAR(100),
  ts_note VARCHAR(255),
  ts_primarycontainer INT
);

CREATE TABLE IF NOT EXISTS xoets (
  xoe_facility INT NOT NULL,
  xoe_tscode VARCHAR(20) NOT NULL,
  xoe_allowpriority TINYINT(1) NOT NULL DEFAULT 0,
  xoe_requires_approval TINYINT(1) NOT NULL DEFAULT 0,
  xoe_order INT NOT NULL DEFAULT 0,
  PRIMARY KEY (xoe_facility, xoe_tscode)
);

CREATE TABLE IF NOT EXISTS orders (
  o_id INT AUTO_INCREMENT PRIMARY KEY,
  o_sid INT NOT NULL,
  o_testid INT,
  o_status VARCHAR(2),
  o_dtcollected DATETIME,
  KEY (o_sid)
);

CREATE TABLE IF NOT EXISTS icd (
  icd_code VARCHAR(10) PRIMARY KEY,
  icd_desc VARCHAR(255)
);

CREATE TABLE IF NOT EXISTS xordtoicd (
  x_oid INT NOT NULL,
  x_icd VARCHAR(10) NOT NULL,
  PRIMARY KEY (x_oid, x_icd)
);

CREATE TABLE IF NOT EXISTS ooutlist (
  oo_id INT AUTO_INCREMENT PRIMARY KEY,
  oo_oid INT NOT NULL,
  KEY (oo_oid)
);

CREATE TABLE IF NOT EXISTS soutlist (
  so_id INT AUTO_INCREMENT PRIMARY KEY,
  so_sid INT NOT NULL,
  KEY (so_sid)
);

CREATE TABLE IF NOT EXISTS xdataserver (
  xds_name VARCHAR(50) PRIMARY KEY,
  xds_ip VARCHAR(64),
  xds_port INT
);
