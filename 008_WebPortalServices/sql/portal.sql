-- The portal database of the web portal: the counters ClaimNextMrn ('MRN') and ClaimNextVrn ('VRN')
-- claim from.
CREATE TABLE IF NOT EXISTS autonumber (
  name VARCHAR(20) PRIMARY KEY,
  value BIGINT NOT NULL
);
