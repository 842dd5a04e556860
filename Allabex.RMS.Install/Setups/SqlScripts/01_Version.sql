CREATE TABLE IF NOT EXISTS rms_version (version varchar(20) NOT NULL);
INSERT INTO rms_version (version) VALUES ('3.9.9391');
