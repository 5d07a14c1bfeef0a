-- Kan køres igen; eksisterende rækker bevares
CREATE TABLE IF NOT EXISTS program_setup (name text PRIMARY KEY, value text NOT NULL);
CREATE TABLE IF NOT EXISTS queue_item (id serial PRIMARY KEY, server_id text NOT NULL, command text NOT NULL, run_time timestamp NOT NULL, interval_minutes integer, UNIQUE (server_id, command));
CREATE TABLE IF NOT EXISTS queue_log (id serial PRIMARY KEY, server_id text NOT NULL, service_id text NOT NULL, command text NOT NULL, log_time timestamp NOT NULL, succeeded boolean NOT NULL, message text);

INSERT INTO program_setup (name, value) VALUES
    ('DatabaseVersion', '13.3.0'), ('LoggingLevel', 'Verbose'), ('KommuneCVRnr', '29189692'),
    ('ServiceBMCertificateSerialNumber', ''), ('ServiceBMDokumentUrl', 'http://127.0.0.1:8740/Dokument'),
    ('ServiceBMSagsbehandlingUrl', 'http://127.0.0.1:8740/Sagsbehandling'),
    ('ServiceBMKonfigurationUrl', 'http://127.0.0.1:8740/Konfiguration'),
    ('ServiceBMBeskedfordelerUrl', 'http://127.0.0.1:8740/Beskedfordeler'),
    ('BasedataImportInterval', '1440'), ('BasedataImportStartTime', '02:00'),
    ('UpdateCredentialsIntervalDays', '30'), ('UpdateCredentialsStartTime', '03:00'),
    ('MessageRetrieveInterval', '15'), ('MessageRetrieveStartTime', '06:00'),
    ('DeleteBMFilesInterval', '1440'), ('DeleteBMFilesStartTime', '01:00'),
    ('ServiceMaalRetrieveInterval', '60'), ('ServiceMaalRetrieveStartTime', '06:30'),
    ('CleanUpQueueLogInterval', '1440'), ('CleanUpQueueLogStartTime', '04:00'), ('CleanUpQueueLogRetentionDays', '30'),
    ('FileDomainName', ''), ('FileDomainUserId', ''), ('FileDomainPassword', ''),
    ('LoggingType', 'Console'), ('LoggingAddress', ''), ('LoggingPort', ''), ('LoggingUsername', ''), ('LoggingPassword', ''),
    ('LoggingMailHost', ''), ('LoggingMailToAddress', ''), ('LoggingMailFromAddress', ''), ('LoggingMailInterval', '60'),
    ('RmqHostName', 'localhost'), ('WebApiUser', 'bmapi'), ('WebApiPassword', 'bmapi-kode')
ON CONFLICT DO NOTHING;
