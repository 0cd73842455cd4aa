/*
 * Creates and migrates the PostgreSQL schema in which the agent keeps its nodes, rules, filters,
 * messages, attached files, receipts, requests and events. CreateDb points the shared DbCaller
 * configuration at the postgres maintenance database, creates the target database, then points the
 * configuration back at the target. It then runs BaseDbScript and passes control to UpgradeDb,
 * starting from version 0. UpgradeDb applies the numbered SQL scripts and a rule migration
 * cumulatively, each block gated on the version it is given, and records the reached version as a
 * parameter only after every step succeeds. Every step reports through an out Result that is
 * checked before the next step starts, and progress text goes to the ProcessInfo callback.
 */
using System;
using System.Xml.Serialization;
using NLog;

namespace AgentCore
{
    /// <summary>
    /// Keeps no mutable state of its own: the SQL is held in constants and the work is done by
    /// DbWorker. DbWorker is called only after DbCaller.SetConfig has been given the database to
    /// act on, so the order of the SetConfig calls in CreateDb decides which database each step
    /// touches.
    /// </summary>
    public static class DbUtil
    {
        /// <summary>
        /// Version-2 migration. It repeats the four statements of UpgradeScript_1_1 and adds
        /// tr_dictionaries, keyed by guid plus node, and s_tr_msg_in_rules, which links incoming
        /// messages to the rules applied to them. The foreign keys need the primary keys on
        /// tr_nodes, tr_msg_in and tr_rules that BaseDbScript creates. Deleting or renumbering a
        /// message or rule cascades into the link table, while a node that still has dictionaries
        /// cannot be deleted. Every statement uses IF NOT EXISTS or a no-op-when-applied form, so
        /// running it after UpgradeScript_1_1, or again after a failed save, does not error.
        /// </summary>
        private const string UpgradeScript_2 =
@"ALTER TABLE public.tr_events ALTER COLUMN tr_node_id DROP NOT NULL;
ALTER TABLE public.tr_nodes ADD COLUMN IF NOT EXISTS quota character varying;
ALTER TABLE public.tr_nodes ADD COLUMN IF NOT EXISTS quota_check boolean DEFAULT false NOT NULL;
ALTER TABLE public.tr_nodes ADD COLUMN IF NOT EXISTS quota_ts timestamp with time zone DEFAULT now();

CREATE TABLE IF NOT EXISTS public.tr_dictionaries (
    guid VARCHAR(36) NOT NULL,
    tr_node_id VARCHAR(10) NOT NULL,
    name VARCHAR NOT NULL,
    date_actual TIMESTAMP WITH TIME ZONE,
    update_ts TIMESTAMP WITH TIME ZONE DEFAULT now() NOT NULL,
    data TEXT,
    CONSTRAINT tr_dictionaries_pkey PRIMARY KEY(guid, tr_node_id),
    CONSTRAINT tr_dictionaries_tr_nodes_fk FOREIGN KEY (tr_node_id)
        REFERENCES public.tr_nodes(id)
        ON DELETE NO ACTION
        ON UPDATE NO ACTION
        NOT DEFERRABLE);

CREATE TABLE IF NOT EXISTS public.s_tr_msg_in_rules (
    msg_in_id INTEGER NOT NULL,
    tr_rule_id INTEGER NOT NULL,
    is_new BOOLEAN DEFAULT true NOT NULL,
    cr_date TIMESTAMP WITH TIME ZONE DEFAULT now() NOT NULL,
    CONSTRAINT pk_s_tr_msg_in_rules PRIMARY KEY(msg_in_id, tr_rule_id),
    CONSTRAINT fk_s_tr_msg_in_rules_msg_in_id FOREIGN KEY (msg_in_id)
       REFERENCES public.tr_msg_in(id)
       ON DELETE CASCADE
       ON UPDATE CASCADE
       NOT DEFERRABLE,
    CONSTRAINT fk_s_tr_msg_in_rules_tr_rule_id FOREIGN KEY (tr_rule_id)
       REFERENCES public.tr_rules(id)
       ON DELETE CASCADE
       ON UPDATE CASCADE
       NOT DEFERRABLE);";

        /// <summary>
        /// Makes tr_events.tr_node_id optional and adds quota, quota_check and quota_ts to
        /// tr_nodes. ADD COLUMN IF NOT EXISTS, together with DROP NOT NULL doing nothing on a
        /// column that is already nullable, lets it run more than once. It is run again as part of
        /// UpgradeScript_2.
        /// </summary>
        private const string UpgradeScript_1_1 =
@"ALTER TABLE public.tr_events ALTER COLUMN tr_node_id DROP NOT NULL;
ALTER TABLE public.tr_nodes ADD COLUMN IF NOT EXISTS quota character varying;
ALTER TABLE public.tr_nodes ADD COLUMN IF NOT EXISTS quota_check boolean DEFAULT false NOT NULL;
ALTER TABLE public.tr_nodes ADD COLUMN IF NOT EXISTS quota_ts timestamp with time zone DEFAULT now();

";
        /// <summary>
        /// Version-1 migration. It first installs create_constraint_if_not_exists, which runs the
        /// given DDL only when information_schema shows no constraint with that name on that table.
        /// It then adds name, io_type and filter_param to tr_rules and copies name and io_type over
        /// from the linked tr_filters row. After that it makes name NOT NULL, drops the
        /// rule-to-filter foreign key and makes tr_filter_id optional. The step succeeds only if
        /// every existing rule row has a filter that supplies a name.
        /// </summary>
        private const string UpgradeScript_1 =
 @"CREATE OR REPLACE function public.create_constraint_if_not_exists (t_name text, c_name text, constraint_sql text)
    RETURNS void AS
    $$
    BEGIN
        IF NOT EXISTS (SELECT constraint_name FROM information_schema.constraint_column_usage
        WHERE table_name = t_name AND constraint_name = c_name) THEN EXECUTE constraint_sql;
        END IF;
    END;
    $$ language 'plpgsql';

ALTER TABLE public.tr_rules ADD COLUMN IF NOT EXISTS name character varying;
COMMENT ON COLUMN public.tr_rules.name IS 'Название';
ALTER TABLE public.tr_rules ADD COLUMN IF NOT EXISTS io_type smallint NOT NULL DEFAULT 0;
COMMENT ON COLUMN public.tr_rules.io_type IS '0 - входящие, 1 - исходящие, 2 - все';
ALTER TABLE public.tr_rules ADD COLUMN IF NOT EXISTS filter_param character varying;
COMMENT ON COLUMN public.tr_rules.filter_param IS 'Набор фильтров';

UPDATE public.tr_rules SET name = tr_filters.name, io_type = tr_filters.io_type FROM tr_filters WHERE tr_filters.id = tr_rules.tr_filter_id;
ALTER TABLE public.tr_rules ALTER COLUMN name SET NOT NULL;

ALTER TABLE public.tr_rules DROP CONSTRAINT IF EXISTS tr_filter_id_fk;
ALTER TABLE public.tr_rules ALTER COLUMN tr_filter_id DROP NOT NULL;

SELECT create_constraint_if_not_exists('tr_receipts', 'tr_receipts_pkey', 
    'ALTER TABLE ONLY public.tr_receipts ADD CONSTRAINT tr_receipts_pkey PRIMARY KEY (id)');

CREATE SEQUENCE IF NOT EXISTS public.tr_receipt_files_id_seq
    AS integer
    START WITH 1
    INCREMENT BY 1
    NO MINVALUE
    NO MAXVALUE
    CACHE 1;

CREATE TABLE IF NOT EXISTS public.tr_receipt_files (
    id integer DEFAULT nextval('tr_receipt_files_id_seq'::regclass) NOT NULL,
    receipt_id integer NOT NULL,
    name_short character varying NOT NULL,
    guid character varying(36) NOT NULL,
    name_full character varying NOT NULL,
    is_local boolean NOT NULL,
    size integer NOT NULL,
    crc integer,
    encrypted boolean DEFAULT false NOT NULL,
    signed_guid character varying(36),
    CONSTRAINT tr_receipt_files_guid_key UNIQUE(guid),
    CONSTRAINT tr_receipt_files_pkey PRIMARY KEY(id),
    CONSTRAINT tr_receipt_files_tr_msg_in_id_fk FOREIGN KEY (receipt_id)
        REFERENCES tr_receipts(id) ON DELETE CASCADE ON UPDATE NO ACTION NOT DEFERRABLE
 );

ALTER SEQUENCE public.tr_receipt_files_id_seq OWNED BY public.tr_receipt_files.id;

COMMENT ON COLUMN public.tr_receipt_files.receipt_id IS 'Id квитанции';
COMMENT ON COLUMN public.tr_receipt_files.name_short IS 'Короткое имя файла';
COMMENT ON COLUMN public.tr_receipt_files.guid IS 'Идентификатор файла с Portal5';
COMMENT ON COLUMN public.tr_receipt_files.name_full IS 'Полный путь, куда выложил RC_tran';
COMMENT ON COLUMN public.tr_receipt_files.is_local IS 'Признак того, что файл помещен в Program Data на этом же ПК';
COMMENT ON COLUMN public.tr_receipt_files.size IS 'Размер файла';
COMMENT ON COLUMN public.tr_receipt_files.crc IS 'Если файл в ProgramData (is_file_local=true) то значение = NULL';
COMMENT ON COLUMN public.tr_receipt_files.encrypted IS 'Признак зашифрованного файла';
COMMENT ON COLUMN public.tr_receipt_files.signed_guid IS 'идентификатор файла c Portal5, подписью для которого является данный файл (заполняется только для файлов подписи *.sig)';

ALTER TABLE public.tr_nodes ADD COLUMN IF NOT EXISTS live_ts timestamp with time zone DEFAULT current_date-1 NOT NULL;
COMMENT ON COLUMN public.tr_nodes.live_ts IS 'Время последней проверки запросов - индикатор работы сервиса';


ALTER TABLE public.tr_msg_out ADD COLUMN IF NOT EXISTS local_guid VARCHAR(36);
CREATE INDEX IF NOT EXISTS tr_msg_out_local_guid_idx ON public.tr_msg_out USING btree (local_guid);
COMMENT ON COLUMN public.tr_msg_out.local_guid IS 'Локальный идентификатор для отслеживания сообщения, содержится в конверте на отправку';
ALTER TABLE public.tr_msg_out ADD COLUMN IF NOT EXISTS tran_status_files_ind smallint NOT NULL DEFAULT 0;" +
"ALTER TABLE public.tr_msg_out ADD COLUMN IF NOT EXISTS tran_status_files_ind_rc smallint NOT NULL DEFAULT 0;\n\n";

        /// <summary>
        /// Version-0 schema. Its session settings clear search_path, so every object name in it is
        /// qualified with public. Tables are created with plain integer ids, then their sequences,
        /// and the id defaults and OWNED BY links are attached afterwards. Primary keys, unique
        /// keys and indexes come next, and the foreign keys come last, because each foreign key
        /// needs the referenced unique key to exist already. The constraint and index statements
        /// have no existence guard, so the whole script succeeds only on a database that lacks
        /// them, which is the case right after CreateDatabase.
        /// </summary>
        private const string BaseDbScript =
    "SET statement_timeout = 0;\n" +
    "SET lock_timeout = 0;\n" +
    "SET idle_in_transaction_session_timeout = 0;\n" +
    "SET client_encoding = 'UTF8';\n" +
    "SET standard_conforming_strings = on;\n" +
    "SELECT pg_catalog.set_config('search_path', '', false);\n" +
    "SET check_function_bodies = false;\n" +
    "SET xmloption = content;\n" +
    "SET client_min_messages = warning;\n" +
    "SET row_security = off;\n" + 
    "\n" +
    "\n" +
    "SET default_table_access_method = heap;\n" +
    "\n" +
    "\n" +
    "CREATE TABLE IF NOT EXISTS public.tr_checkup (\n" +
    "    id integer NOT NULL,\n" +
    "    tr_node_id character varying(10) NOT NULL,\n" +
    "    active boolean DEFAULT false NOT NULL,\n" +
    "    filter character varying NOT NULL,\n" +
    "    name character varying\n" +
    ");\n" +
    "\n" +
    "CREATE SEQUENCE IF NOT EXISTS public.tr_checkup_id_seq\n" +
    "    AS integer\n" +
    "    START WITH 1\n" +
    "    INCREMENT BY 1\n" +
    "    NO MINVALUE\n" +
    "    NO MAXVALUE\n" +
    "    CACHE 1;\n" +
    "\n" +
    "ALTER SEQUENCE public.tr_checkup_id_seq OWNED BY public.tr_checkup.id;\n" +
    "\n" +
    "\n" +
    "CREATE TABLE IF NOT EXISTS public.tr_events (\n" +
    "    id integer NOT NULL,\n" +
    "    evt_time timestamp with time zone DEFAULT now() NOT NULL,\n" +
    "    tr_node_id character varying(10) NOT NULL,\n" +
    "    category smallint NOT NULL,\n" +
    "    evt_msg character varying,\n" +
    "    msg_guid character varying(36),\n" +
    "    tr_rule_id integer,\n" +
    "    tr_request_id integer\n" +
    ");\n" +
    "\n" +
    "COMMENT ON COLUMN public.tr_events.category IS '1 - Error\n" +
    "2 - Warning\n" +
    "3 - Info\n" +
    "4 - Debug\n" +
    "5 - Trace';\n" +
    "COMMENT ON COLUMN public.tr_events.tr_rule_id IS 'Связанное правило, для входящих';\n" +
    "COMMENT ON COLUMN public.tr_events.tr_request_id IS 'Идентификатор задания';\n" +
    "\n" +
    "CREATE SEQUENCE IF NOT EXISTS public.tr_events_id_seq\n" +
    "    AS integer\n" +
    "    START WITH 1\n" +
    "    INCREMENT BY 1\n" +
    "    NO MINVALUE\n" +
    "    NO MAXVALUE\n" +
    "    CACHE 1;\n" +
    "\n" +
    "ALTER SEQUENCE public.tr_events_id_seq OWNED BY public.tr_events.id;\n" +
    "\n" +
    "\n" +
    "CREATE TABLE IF NOT EXISTS public.tr_filters (\n" +
    "    id integer NOT NULL,\n" +
    "    name character varying NOT NULL,\n" +
    "    io_type smallint NOT NULL,\n" +
    "    param character varying\n" +
    ");\n" +
    "\n" +
    "COMMENT ON COLUMN public.tr_filters.io_type IS '0 - входящие\n" +
    "1 - исходящие\n" +
    "2 - все';\n" +
    "COMMENT ON COLUMN public.tr_filters.param IS 'Параметр фильтра. null или ''*'' интерпритируются как \"любое значение\"';\n" +
    "\n" +
    "CREATE SEQUENCE IF NOT EXISTS public.tr_filters_id_seq\n" +
    "    AS integer\n" +
    "    START WITH 1\n" +
    "    INCREMENT BY 1\n" +
    "    NO MINVALUE\n" +
    "    NO MAXVALUE\n" +
    "    CACHE 1;\n" +
    "\n" +
    "ALTER SEQUENCE public.tr_filters_id_seq OWNED BY public.tr_filters.id;\n" +
    "\n" +
    "\n" +
    "CREATE TABLE IF NOT EXISTS public.tr_msg_in (\n" +
    "    id integer NOT NULL,\n" +
    "    guid character varying(36) NOT NULL,\n" +
    "    subj character varying NOT NULL,\n" +
    "    body character varying,\n" +
    "    tr_node_id character varying(10) NOT NULL,\n" +
    "    correlation_msg_id integer,\n" +
    "    correlation_msg_guid character varying(36),\n" +
    "    date_msg timestamp without time zone,\n" +
    "    date_recv timestamp with time zone DEFAULT now() NOT NULL,\n" +
    "    source character varying,\n" +
    "    is_new boolean DEFAULT true NOT NULL,\n" +
    "    tr_rule_id integer,\n" +
    "    date_last_rc_status timestamp with time zone,\n" +
    "    err_msg character varying,\n" +
    "    cache_deleted boolean DEFAULT false NOT NULL,\n" +
    "    recv_count smallint DEFAULT 0 NOT NULL,\n" +
    "    reg_number character varying,\n" +
    "    task_name character varying NOT NULL\n" +
    ");\n" +
    "\n" +
    "COMMENT ON COLUMN public.tr_msg_in.guid IS 'Идентификатор сообщения с Portal5';\n" +
    "COMMENT ON COLUMN public.tr_msg_in.subj IS 'Если тема сообщения остутствует – пустая строка';\n" +
    "COMMENT ON COLUMN public.tr_msg_in.body IS 'Текст сообщения';\n" +
    "COMMENT ON COLUMN public.tr_msg_in.tr_node_id IS 'ID экземпляра RC_tran который добавил это сообщение в БД';\n" +
    "COMMENT ON COLUMN public.tr_msg_in.correlation_msg_id IS 'Идентификатор связанного сообщения, как правило из tr_msg_out, находится по correlation_msg_guid';\n" +
    "COMMENT ON COLUMN public.tr_msg_in.correlation_msg_guid IS 'Копируется из поля correlation_id';\n" +
    "COMMENT ON COLUMN public.tr_msg_in.date_msg IS 'Дата отправки – из самого сообщения';\n" +
    "COMMENT ON COLUMN public.tr_msg_in.date_recv IS 'Дата приема сообщения RC_tran-ом';\n" +
    "COMMENT ON COLUMN public.tr_msg_in.source IS 'Исходное сообщение в xml';\n" +
    "COMMENT ON COLUMN public.tr_msg_in.is_new IS 'При добавлении строки (приеме нового Message) если правило сработало – оставляем false, если нет – ставим true. Далее если по данному сообщению будет прием – в конце проставится true.  При запуске приложения по этому полю можно «отловить» недообработанные за прошлый сеанс входящие сообщения.';\n" +
    "COMMENT ON COLUMN public.tr_msg_in.tr_rule_id IS 'ID – правила, сработавшего крайний раз при обработке данного сообщения. Если не одного правила не сработало - NULL';\n" +
    "COMMENT ON COLUMN public.tr_msg_in.date_last_rc_status IS 'Время крайней отработки RCollector – поле меняет только RCollector!';\n" +
    "COMMENT ON COLUMN public.tr_msg_in.err_msg IS 'если при приеме возникли ошибки - текст';\n" +
    "COMMENT ON COLUMN public.tr_msg_in.cache_deleted IS 'Признак – что данные сообщ. очищены из кеша';\n" +
    "COMMENT ON COLUMN public.tr_msg_in.recv_count IS 'При любой попытке отработать принять и обработать входящие правила – увеличивать на +1, после окончания обработки';\n" +
    "COMMENT ON COLUMN public.tr_msg_in.reg_number IS 'Регистрационный номер';\n" +
    "COMMENT ON COLUMN public.tr_msg_in.task_name IS 'Задача';\n" +
    "\n" +
    "\n" +
    "CREATE TABLE IF NOT EXISTS public.tr_msg_in_files (\n" +
    "    id integer NOT NULL,\n" +
    "    msg_id integer NOT NULL,\n" +
    "    name_short character varying NOT NULL,\n" +
    "    guid character varying(36) NOT NULL,\n" +
    "    name_full character varying NOT NULL,\n" +
    "    is_local boolean NOT NULL,\n" +
    "    size integer NOT NULL,\n" +
    "    crc integer,\n" +
    "    encrypted boolean DEFAULT false NOT NULL,\n" +
    "    signed_guid character varying(36)\n" +
    ");\n" +
    "\n" +
    "COMMENT ON COLUMN public.tr_msg_in_files.msg_id IS 'Id сообщения';\n" +
    "COMMENT ON COLUMN public.tr_msg_in_files.name_short IS 'Короткое имя файла';\n" +
    "COMMENT ON COLUMN public.tr_msg_in_files.guid IS 'Идентификатор файла с Portal5';\n" +
    "COMMENT ON COLUMN public.tr_msg_in_files.name_full IS 'Полный путь, куда выложил RC_tran';\n" +
    "COMMENT ON COLUMN public.tr_msg_in_files.is_local IS 'Признак того, что файл помещен в Program Data на этом же ПК';\n" +
    "COMMENT ON COLUMN public.tr_msg_in_files.size IS 'Размер файла';\n" +
    "COMMENT ON COLUMN public.tr_msg_in_files.crc IS 'Если файл в ProgramData (is_file_local=true) то значение = NULL';\n" +
    "COMMENT ON COLUMN public.tr_msg_in_files.encrypted IS 'Признак зашифрованного файла';\n" +
    "COMMENT ON COLUMN public.tr_msg_in_files.signed_guid IS 'идентификатор файла c Portal5, подписью для которого является данный файл (заполняется только для файлов подписи *.sig)';\n" +
    "\n" +
    "CREATE SEQUENCE IF NOT EXISTS public.tr_msg_in_files_id_seq\n" +
    "    AS integer\n" +
    "    START WITH 1\n" +
    "    INCREMENT BY 1\n" +
    "    NO MINVALUE\n" +
    "    NO MAXVALUE\n" +
    "    CACHE 1;\n" +
    "\n" +
    "ALTER SEQUENCE public.tr_msg_in_files_id_seq OWNED BY public.tr_msg_in_files.id;\n" +
    "\n" +
    "CREATE SEQUENCE IF NOT EXISTS public.tr_msg_in_id_seq\n" +
    "    AS integer\n" +
    "    START WITH 1\n" +
    "    INCREMENT BY 1\n" +
    "    NO MINVALUE\n" +
    "    NO MAXVALUE\n" +
    "    CACHE 1;\n" +
    "\n" +
    "ALTER SEQUENCE public.tr_msg_in_id_seq OWNED BY public.tr_msg_in.id;\n" +
    "\n" +
    "\n" +
    "CREATE TABLE IF NOT EXISTS public.tr_msg_out (\n" +
    "    id integer NOT NULL,\n" +
    "    guid character varying(36) NOT NULL,\n" +
    "    tr_node_id character varying(10) NOT NULL,\n" +
    "    subj character varying NOT NULL,\n" +
    "    body character varying NOT NULL,\n" +
    "    correlation_msg_id integer,\n" +
    "    correlation_msg_guid character varying(36),\n" +
    "    date_msg timestamp without time zone,\n" +
    "    source character varying,\n" +
    "    request_receipt boolean DEFAULT true NOT NULL,\n" +
    "    rc_rule_id integer,\n" +
    "    rc_rule_ex_data character varying,\n" +
    "    tr_rule_id integer,\n" +
    "    send_params character varying,\n" +
    "    date_create timestamp with time zone DEFAULT now() NOT NULL,\n" +
    "    date_last_tr_status timestamp with time zone,\n" +
    "    date_last_conn timestamp with time zone,\n" +
    "    tran_status_ind smallint DEFAULT 0 NOT NULL,\n" +
    "    tran_status_ind_rc smallint DEFAULT 0 NOT NULL,\n" +
    "    cache_deleted boolean DEFAULT false NOT NULL,\n" +
    "    is_blocked_for_send boolean DEFAULT false NOT NULL,\n" +
    "    rest_err_status character varying,\n" +
    "    check_err_status character varying,\n" +
    "    receipt_message character varying,\n" +
    "    receipt_status character varying DEFAULT 'new'::character varying NOT NULL,\n" +
    "    receipt_date timestamp without time zone,\n" +
    "    receipt_count integer DEFAULT 0 NOT NULL,\n" +
    "    reg_number character varying,\n" +
    "    task_name character varying NOT NULL\n" +
    ");\n" +
    "\n" +
    "COMMENT ON COLUMN public.tr_msg_out.guid IS 'Идентификатор сообщения с Portal5';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.tr_node_id IS 'ID экземпляра RC_tran который добавил это сообщение в БД';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.subj IS 'Если тема сообщения остутствует – пустая строка';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.body IS 'Текст сообщения';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.correlation_msg_id IS 'Идентификатор связанного сообщения, как правило из tr_msg_out, находится по correlation_msg_guid';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.correlation_msg_guid IS 'Копируется из поля correlation_id';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.date_msg IS 'Дата отправки из конверта сообщения';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.source IS 'Исходное сообщение в xml';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.request_receipt IS 'Первоначально – true. процесс отправки по истечении определенного времени переводит на false – запросы квитанций прекращаются';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.rc_rule_id IS 'ID правила RCollector, которое сработало';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.rc_rule_ex_data IS 'Если в таблицу сообщение добавил RCollector – он в это поле пишет свои реквизиты. RC_tran –  это поле не использует';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.tr_rule_id IS 'ID – правила, сработавшего крайний раз при обработке данного сообщения. Если не одного правила не сработало - NULL';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.send_params IS 'RCb5SendParams. Класс в котором RCollector задает различные параметры отправки';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.date_create IS 'RCollector заполняет при создании сообщения.';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.date_last_tr_status IS 'Время крайнего изменения статуса (проставляется фактические время изменения RC_tran)';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.date_last_conn IS 'Время крайней проверки статуса или время отправки (RC_tran сначала отправляет, затем запрашивает статусы)';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.tran_status_ind IS 'RC_tran  при первоначальной отправке сообщения или,  далее, при любом изменении  квитков receipts увеличивает это поле на  1';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.tran_status_ind_rc IS 'Это поле меняет только RCollector';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.cache_deleted IS 'Признак – что данные сообщ. очищены из кеша';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.is_blocked_for_send IS 'RC_tran в случае ошибки на этапе отправки по REST или на этапе подготовки отправки';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.rest_err_status IS 'В случае ошибки по Rest – текст ошибки';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.check_err_status IS 'В случае ошибки подготовки для отправки – текст ошибки';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.receipt_message IS 'Receipt.Message';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.receipt_status IS 'EsodHttpClient.StatusKey';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.receipt_date IS 'Время последнего статуса из конверта сообщения';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.receipt_count IS 'количество статусов';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.reg_number IS 'Регистрационный номер';\n" +
    "COMMENT ON COLUMN public.tr_msg_out.task_name IS 'Задача';\n" +
    "\n" +
    "\n" +
    "CREATE TABLE IF NOT EXISTS public.tr_msg_out_files (\n" +
    "    id integer NOT NULL,\n" +
    "    msg_id integer NOT NULL,\n" +
    "    name_short character varying NOT NULL,\n" +
    "    guid character varying(36) NOT NULL,\n" +
    "    name_full character varying NOT NULL,\n" +
    "    is_local boolean NOT NULL,\n" +
    "    size integer NOT NULL,\n" +
    "    crc integer,\n" +
    "    encrypted boolean DEFAULT false NOT NULL,\n" +
    "    signed_guid character varying(36)\n" +
    ");\n" +
    "\n" +
    "COMMENT ON COLUMN public.tr_msg_out_files.msg_id IS 'Id сообщения';\n" +
    "COMMENT ON COLUMN public.tr_msg_out_files.name_short IS 'Короткое имя файла';\n" +
    "COMMENT ON COLUMN public.tr_msg_out_files.guid IS 'Идентификатор файла с Portal5';\n" +
    "COMMENT ON COLUMN public.tr_msg_out_files.name_full IS 'Полный путь, куда выложил RCollector';\n" +
    "COMMENT ON COLUMN public.tr_msg_out_files.is_local IS 'Признак того, что файл помещен в Program Data на этом же ПК';\n" +
    "COMMENT ON COLUMN public.tr_msg_out_files.size IS 'Размер файла';\n" +
    "COMMENT ON COLUMN public.tr_msg_out_files.crc IS 'Если файл в ProgramData (is_file_local=true) то значение = NULL';\n" +
    "COMMENT ON COLUMN public.tr_msg_out_files.encrypted IS 'Признак зашифрованного файла';\n" +
    "COMMENT ON COLUMN public.tr_msg_out_files.signed_guid IS 'идентификатор файла c Portal5, подписью для которого является данный файл (заполняется только для файлов подписи *.sig)';\n" +
    "\n" +
    "CREATE SEQUENCE IF NOT EXISTS public.tr_msg_out_files_id_seq\n" +
    "    AS integer\n" +
    "    START WITH 1\n" +
    "    INCREMENT BY 1\n" +
    "    NO MINVALUE\n" +
    "    NO MAXVALUE\n" +
    "    CACHE 1;\n" +
    "\n" +
    "ALTER SEQUENCE public.tr_msg_out_files_id_seq OWNED BY public.tr_msg_out_files.id;\n" +
    "\n" +
    "CREATE SEQUENCE IF NOT EXISTS public.tr_msg_out_id_seq\n" +
    "    AS integer\n" +
    "    START WITH 1\n" +
    "    INCREMENT BY 1\n" +
    "    NO MINVALUE\n" +
    "    NO MAXVALUE\n" +
    "    CACHE 1;\n" +
    "\n" +
    "ALTER SEQUENCE public.tr_msg_out_id_seq OWNED BY public.tr_msg_out.id;\n" +
    "\n" +
    "\n" +
    "CREATE TABLE IF NOT EXISTS public.tr_nodes (\n" +
    "    id character varying(10) NOT NULL,\n" +
    "    node_val character varying NOT NULL,\n" +
    "    last_recv_time timestamp with time zone,\n" +
    "    last_err_msg character varying,\n" +
    "    receive_active boolean DEFAULT false NOT NULL,\n" +
    "    send_active boolean DEFAULT false NOT NULL\n" +
    ");\n" +
    "\n" +
    "COMMENT ON COLUMN public.tr_nodes.node_val IS 'XML сериализованный класс - настройки приема / подключения и др. (уч. Запись – авторизация и т.д..)';\n" +
    "COMMENT ON COLUMN public.tr_nodes.last_recv_time IS 'После каждого подключения к потралу (как на отправку так и на прием) это время обновляется.';\n" +
    "COMMENT ON COLUMN public.tr_nodes.last_err_msg IS 'Текст ошибки последнего подключения';\n" +
    "COMMENT ON COLUMN public.tr_nodes.receive_active IS 'Признак того, что приложение осуществляет прием сообщений';\n" +
    "COMMENT ON COLUMN public.tr_nodes.send_active IS 'Признак того, что приложение осуществляет отправку сообщений';\n" +
    "\n" +
    "\n" +
    "CREATE TABLE IF NOT EXISTS public.tr_params (\n" +
    "    param_key character varying(20) NOT NULL,\n" +
    "    param_value character varying\n" +
    ");\n" +
    "\n" +
    "\n" +
    "CREATE TABLE IF NOT EXISTS public.tr_receipts (\n" +
    "    id integer NOT NULL,\n" +
    "    guid character varying(36) NOT NULL,\n" +
    "    msg_out_id integer NOT NULL,\n" +
    "    time_recv timestamp without time zone NOT NULL,\n" +
    "    time_status timestamp without time zone NOT NULL,\n" +
    "    status character varying NOT NULL,\n" +
    "    message character varying,\n" +
    "    ordering smallint DEFAULT 0 NOT NULL\n" +
    ");\n" +
    "\n" +
    "COMMENT ON COLUMN public.tr_receipts.guid IS 'Receipt.Id с портала';\n" +
    "COMMENT ON COLUMN public.tr_receipts.msg_out_id IS 'ID исходящего сообщения из tr_msg_out';\n" +
    "COMMENT ON COLUMN public.tr_receipts.time_recv IS 'Receipt.ReceiveTime';\n" +
    "COMMENT ON COLUMN public.tr_receipts.time_status IS 'Receipt.StatusTime';\n" +
    "COMMENT ON COLUMN public.tr_receipts.status IS 'Receipt.Status';\n" +
    "COMMENT ON COLUMN public.tr_receipts.message IS 'Receipt.Message';\n" +
    "COMMENT ON COLUMN public.tr_receipts.ordering IS 'номер по порядку в списке извещений';\n" +
    "\n" +
    "CREATE SEQUENCE IF NOT EXISTS public.tr_receipts_id_seq\n" +
    "    AS integer\n" +
    "    START WITH 1\n" +
    "    INCREMENT BY 1\n" +
    "    NO MINVALUE\n" +
    "    NO MAXVALUE\n" +
    "    CACHE 1;\n" +
    "\n" +
    "ALTER SEQUENCE public.tr_receipts_id_seq OWNED BY public.tr_receipts.id;\n" +
    "\n" +
    "\n" +
    "CREATE TABLE IF NOT EXISTS public.tr_requests (\n" +
    "    id integer NOT NULL,\n" +
    "    tr_node_id character varying(10) NOT NULL,\n" +
    "    tr_type smallint NOT NULL,\n" +
    "    state smallint DEFAULT 0 NOT NULL,\n" +
    "    date_create timestamp with time zone DEFAULT now() NOT NULL,\n" +
    "    date_upd timestamp with time zone DEFAULT now() NOT NULL,\n" +
    "    tr_msg_id integer,\n" +
    "    tr_msg_guid character varying(36),\n" +
    "    error_desc character varying,\n" +
    "    t_params character varying\n" +
    ");\n" +
    "\n" +
    "COMMENT ON COLUMN public.tr_requests.tr_type IS '1 - отправка сообщения\n" +
    "2 - загрузка сообщения\n" +
    "3 - проверка квитанций\n" +
    "4 - обновить конфигурацию подключения\n" +
    "6 - обновить фильтры загрузки (tr_checkup)';\n" +
    "COMMENT ON COLUMN public.tr_requests.state IS '1 - новое\n" +
    "2 - выполняется\n" +
    "3 - выполнено успешно\n" +
    "4 - ошибка';\n" +
    "COMMENT ON COLUMN public.tr_requests.tr_msg_id IS 'Идентификатор сообщения в нашей БД';\n" +
    "COMMENT ON COLUMN public.tr_requests.t_params IS 'Для значений tr_type\n" +
    "1 - класс Message2Send в xml формате\n" +
    "2 - guid сообщения\n" +
    "3 - guid сообщения';\n" +
    "\n" +
    "CREATE SEQUENCE IF NOT EXISTS public.tr_requests_id_seq\n" +
    "    AS integer\n" +
    "    START WITH 1\n" +
    "    INCREMENT BY 1\n" +
    "    NO MINVALUE\n" +
    "    NO MAXVALUE\n" +
    "    CACHE 1;\n" +
    "\n" +
    "ALTER SEQUENCE public.tr_requests_id_seq OWNED BY public.tr_requests.id;\n" +
    "\n" +
    "\n" +
    "CREATE TABLE IF NOT EXISTS public.tr_rules (\n" +
    "    id integer NOT NULL,\n" +
    "    tr_node_id character varying(10),\n" +
    "    tr_filter_id integer NOT NULL,\n" +
    "    action smallint,\n" +
    "    action_param character varying,\n" +
    "    pr smallint DEFAULT 10000 NOT NULL,\n" +
    "    rc_shared boolean DEFAULT false NOT NULL,\n" +
    "    last_act_time timestamp with time zone,\n" +
    "    active boolean DEFAULT true NOT NULL\n" +
    ");\n" +
    "\n" +
    "COMMENT ON COLUMN public.tr_rules.tr_filter_id IS 'Ссылка на фильтр, в соответствии с которым выполняется правило';\n" +
    "COMMENT ON COLUMN public.tr_rules.action IS 'Действие при срабатывании правила:\n" +
    "0 - сохранение конверта\n" +
    "1 - сохранение конверта и файлов\n" +
    "2 - ....';\n" +
    "COMMENT ON COLUMN public.tr_rules.action_param IS 'Дополнительные параметры для действия';\n" +
    "COMMENT ON COLUMN public.tr_rules.pr IS 'приоритет, 0 – высший';\n" +
    "COMMENT ON COLUMN public.tr_rules.rc_shared IS 'Если true – правило взаимодействует по входным/выходным данным с RCollector, если false – только забирает по маске (или выгружает в папку)';\n" +
    "COMMENT ON COLUMN public.tr_rules.last_act_time IS 'Изначально поле=NULL, когда соотв.правило RCollector обработает – тогда проставляется дата обработки – используется для статистики';\n" +
    "COMMENT ON COLUMN public.tr_rules.active IS 'Правило активно';\n" +
    "\n" +
    "CREATE SEQUENCE IF NOT EXISTS public.tr_rules_id_seq\n" +
    "    AS integer\n" +
    "    START WITH 1\n" +
    "    INCREMENT BY 1\n" +
    "    NO MINVALUE\n" +
    "    NO MAXVALUE\n" +
    "    CACHE 1;\n" +
    "\n" +
    "ALTER SEQUENCE public.tr_rules_id_seq OWNED BY public.tr_rules.id;\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_checkup ALTER COLUMN id SET DEFAULT nextval('public.tr_checkup_id_seq'::regclass);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_events ALTER COLUMN id SET DEFAULT nextval('public.tr_events_id_seq'::regclass);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_filters ALTER COLUMN id SET DEFAULT nextval('public.tr_filters_id_seq'::regclass);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_msg_in ALTER COLUMN id SET DEFAULT nextval('public.tr_msg_in_id_seq'::regclass);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_msg_in_files ALTER COLUMN id SET DEFAULT nextval('public.tr_msg_in_files_id_seq'::regclass);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_msg_out ALTER COLUMN id SET DEFAULT nextval('public.tr_msg_out_id_seq'::regclass);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_msg_out_files ALTER COLUMN id SET DEFAULT nextval('public.tr_msg_out_files_id_seq'::regclass);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_receipts ALTER COLUMN id SET DEFAULT nextval('public.tr_receipts_id_seq'::regclass);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_requests ALTER COLUMN id SET DEFAULT nextval('public.tr_requests_id_seq'::regclass);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_rules ALTER COLUMN id SET DEFAULT nextval('public.tr_rules_id_seq'::regclass);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_msg_in_files ADD CONSTRAINT tr_msg_in_files_guid_key UNIQUE (guid);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_msg_in_files ADD CONSTRAINT tr_msg_in_files_pkey PRIMARY KEY (id);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_msg_in ADD CONSTRAINT tr_msg_in_guid_key UNIQUE (guid);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_msg_in ADD CONSTRAINT tr_msg_in_pkey PRIMARY KEY (id);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_msg_out_files ADD CONSTRAINT tr_msg_out_files_guid_key UNIQUE (guid);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_msg_out_files ADD CONSTRAINT tr_msg_out_files_pkey PRIMARY KEY (id);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_msg_out ADD CONSTRAINT tr_msg_out_guid_key UNIQUE (guid);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_msg_out ADD CONSTRAINT tr_msg_out_pkey PRIMARY KEY (id);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_nodes ADD CONSTRAINT tr_nodes_pkey PRIMARY KEY (id);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_params ADD CONSTRAINT tr_params_pkey PRIMARY KEY (param_key);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_receipts ADD CONSTRAINT tr_receipts_guid_key UNIQUE (guid);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_requests ADD CONSTRAINT tr_requests_id_key UNIQUE (id);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_rules ADD CONSTRAINT tr_rules_pkey PRIMARY KEY (id);\n" +
    "\n" +
    "CREATE UNIQUE INDEX tr_filters_id_key ON public.tr_filters USING btree (id);\n" +
    "\n" +
    "CREATE INDEX tr_msg_out_receipt_status_idx ON public.tr_msg_out USING btree (receipt_status);\n" +
    "\n" +
    "CREATE INDEX tr_receipts_status_idx ON public.tr_receipts USING btree (status);\n" +
    "\n" +
    "CREATE INDEX tr_requests_state_idx ON public.tr_requests USING btree (state);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_rules ADD CONSTRAINT tr_filter_id_fk FOREIGN KEY (tr_filter_id) REFERENCES public.tr_filters(id);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_msg_in_files ADD CONSTRAINT tr_msg_in_files_tr_msg_in_id_fk FOREIGN KEY (msg_id) REFERENCES public.tr_msg_in(id) ON DELETE CASCADE;\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_msg_in ADD CONSTRAINT tr_msg_in_tr_nodes_fk FOREIGN KEY (tr_node_id) REFERENCES public.tr_nodes(id);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_msg_in ADD CONSTRAINT tr_msg_in_tr_rules_fk FOREIGN KEY (tr_rule_id) REFERENCES public.tr_rules(id);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_msg_out_files ADD CONSTRAINT tr_msg_out_files_tr_msg_out_id_fk FOREIGN KEY (msg_id) REFERENCES public.tr_msg_out(id) ON DELETE CASCADE;\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_msg_out ADD CONSTRAINT tr_msg_out_tr_nodes_fk FOREIGN KEY (tr_node_id) REFERENCES public.tr_nodes(id);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_msg_out ADD CONSTRAINT tr_msg_out_tr_rules_fk FOREIGN KEY (tr_rule_id) REFERENCES public.tr_rules(id);\n" +
    "\n" +
    "ALTER TABLE ONLY public.tr_receipts ADD CONSTRAINT tr_receipts_tr_msg_out_id_fk FOREIGN KEY (msg_out_id) REFERENCES public.tr_msg_out(id) ON DELETE CASCADE;";

        /// <summary>
        /// Builds a new database from nothing and returns the outcome of the first step that fails,
        /// or the outcome of the final UpgradeDb. The dbConfig passed in supplies the server, user
        /// and target name. Its DbName is changed and then restored during the call.
        /// </summary>
        public static void CreateDb(DbConfig dbConfig, out Result result, ProcessInfo processInfo)
        {
            // Progress is reported before any connection change, naming the target database and
            // the server address.
            processInfo("Созадние БД '" + dbConfig.DbName + "' на сервере '" + dbConfig.Address + "'");
            // The target name is set aside because DbName is overwritten for the creation
            // connection and has to be put back afterwards.
            string dbName = dbConfig.DbName;
            dbConfig.DbName = "postgres"; // для созадния БД необходимо подключиться к БД postgres
            // The modified config is handed to DbCaller before DbWorker.CreateDatabase runs, so
            // the creation happens while connected to postgres.
            DbCaller.SetConfig(dbConfig);
            // The saved target name is passed explicitly, since DbName currently holds the
            // maintenance database name.
            DbWorker.CreateDatabase(dbName, dbConfig.User, out result);
            // The name is restored and reapplied before result is examined. Even when creation
            // fails, DbName again holds the target name and DbCaller is no longer set to postgres.
            dbConfig.DbName = dbName;
            DbCaller.SetConfig(dbConfig);

            // A failed creation returns CreateDatabase's result unchanged, and no schema script is
            // attempted.
            if (!result.IsOk)
            {
                return;
            }

            // From here on every script runs against the new database, because the config was
            // switched back first.
            processInfo("Созадние структуры БД '" + dbConfig.DbName + "'...");
            // Builds the version-0 tables, sequences, constraints and indexes in the empty
            // database.
            DbWorker.ExecuteScript(BaseDbScript, true, out result);

            // When the base script fails, CreateDb reports it and returns the script's result.
            // UpgradeDb is not reached, so no version parameter is written.
            if (!result.IsOk)
            {
                processInfo("Ошибка создания структуры БД '" + dbConfig.DbName + "'");
                DropDb();
                return;
            }

            // The success message is sent only after the base script reports success, and before
            // any upgrade work.
            processInfo("Структура БД '" + dbConfig.DbName + "' создана успешно.");
            // Starting from db_ver_init makes a new database go through every upgrade block. For
            // example, with gv_CurVer at 2, this runs UpgradeScript_1, UpgradeScript_1_1,
            // UpgradeMsgRules and UpgradeScript_2 in that order, then stores 2. UpgradeDb's result
            // becomes CreateDb's result.
            UpgradeDb(dbConfig, db_ver_init, out result, processInfo);
        }

        private static void DropDb()
        {
        }

        /// <summary>
        /// The version that a database holding only BaseDbScript is treated as having. It is below
        /// every block threshold in UpgradeDb, so all blocks run for it.
        /// </summary>
        private const int db_ver_init = 0;
        /// <summary>
        /// The version written to the DbVersion parameter when UpgradeDb finishes, and the one
        /// named in its messages. It has to match the highest block threshold in UpgradeDb. Raising
        /// it means adding a matching block gated on the new number.
        /// </summary>
        private const int gv_CurVer = 2; // Какую версию БД разворачиваем

        /// <summary>
        /// Brings the database DbCaller currently targets from fromDbVersion up to gv_CurVer.
        /// dbConfig is used only for the DbName and Address shown in messages, so the caller must
        /// already have configured DbCaller, as CreateDb does. The blocks are cumulative and run in
        /// ascending order. From 0, both run; from 1, only the version-2 block runs; at 2 or above,
        /// neither runs, but the stored version is still rewritten as 2. Any failed step returns at
        /// once with that step's result.
        /// </summary>
        public static void UpgradeDb(DbConfig dbConfig, int fromDbVersion, out Result result, ProcessInfo processInfo)
        {
            // The message names the target version gv_CurVer rather than fromDbVersion.
            processInfo(String.Format("Обновление БД '{0}' до версии '{1}' ", dbConfig.DbName, gv_CurVer) +
                "на сервере '" + dbConfig.Address + "'");

            // The version-1 block: two scripts and a rule migration. Each one runs only if the
            // previous one reported success.
            if (fromDbVersion < 1)
            {
                // выполняем обязательные скрипты
                DbWorker.ExecuteScript(UpgradeScript_1, true, out result);
                if (!result.IsOk)
                {
                    return;
                }

                // Runs after UpgradeScript_1 has succeeded. It is passed false where
                // UpgradeScript_1 is passed true. Its statements are repeated in UpgradeScript_2,
                // so a database starting at 0 gets them twice, which their IF NOT EXISTS and DROP
                // NOT NULL forms allow.
                DbWorker.ExecuteScript(UpgradeScript_1_1, false, out result);
                if (!result.IsOk)
                {
                    return;
                }

                // для миграции на 1.1 обязательно необходимо заполнить фильтры в правилах
                DbWorker.UpgradeMsgRules(out result);
                // A failed rule migration stops here, before the version-2 block and before the
                // version is saved.
                if (!result.IsOk)
                {
                    return;
                }
            }

            // The version-2 block is reached either from 0, after the version-1 block has
            // finished, or directly from 1.
            if (fromDbVersion < 2)
            {
                // Creates the dictionary and message-to-rule tables. It relies on tr_nodes,
                // tr_msg_in and tr_rules and their primary keys already being in place.
                DbWorker.ExecuteScript(UpgradeScript_2, false, out result);
                // On failure the stored version is left as it was, so a later call with the same
                // fromDbVersion runs this block again.
                if (!result.IsOk)
                {
                    return;
                }
            }

            // сохраняем новую версию
            DbWorker.SaveParameter(Params.DbVersion, gv_CurVer.ToString(), out result);

            // The version is saved only after every gated block has succeeded. If the save itself
            // fails, the schema changes stay applied while the stored version stays old, and the
            // next upgrade replays the blocks, which is why the scripts tolerate an
            // already-applied state.
            if (!result.IsOk)
            {
                return;
            }

            // The completion message is sent only once the version parameter has been saved
            // successfully.
            processInfo(String.Format("БД '{0}' обновлена до версии '{1}' ", dbConfig.DbName, gv_CurVer) +
                "на сервере '" + dbConfig.Address + "'");

            // On the success path the caller gets a newly constructed Result rather than the one
            // SaveParameter returned.
            result = new Result();
        }
    }
}
