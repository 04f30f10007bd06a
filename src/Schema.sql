-- The tables, sequences and functions that the providers' SQL names. {SCHEMA} and {PREFIX} are
-- replaced as in the queries, so the file applies under any schema and prefix.

create table {SCHEMA}{PREFIX}commands_pending (
	command_seq_id bigserial primary key,
	command_id bigint,
	command_name text,
	command_details json,
	environment_name text
);

create table {SCHEMA}{PREFIX}commands_success (
	command_id bigint,
	command_name text,
	command_details json,
	result_details json,
	posted_on timestamptz,
	environment_name text
);

create table {SCHEMA}{PREFIX}commands_error (
	command_id bigint,
	command_name text,
	command_details json,
	error_details json,
	posted_on timestamptz,
	environment_name text
);

create table {SCHEMA}{PREFIX}logs_command (
	command_id bigint primary key,
	command_name text,
	command_details json,
	environment_name text,
	finished_execution boolean not null default false,
	has_failed boolean not null default false,
	finished_on timestamptz,
	execution_result json,
	execution_result_type text
);

create table {SCHEMA}{PREFIX}logs_event (
	event_id bigint,
	command_id bigint,
	ordinal integer,
	event_name text,
	event_details jsonb,
	environment_name text
);

create table {SCHEMA}{PREFIX}published_events (
	event_seq_id bigserial primary key,
	event_id bigint,
	command_id bigint,
	ordinal integer,
	event_name text,
	event_details jsonb,
	environment_name text
);

create table {SCHEMA}{PREFIX}last_handled_event (
	instance_id text,
	environment_name text,
	event_seq_id bigint,
	event_id bigint,
	primary key (instance_id, environment_name)
);

create table {SCHEMA}{PREFIX}domain_update_messages (
	event_id bigint,
	command_id bigint,
	ordinal integer,
	event_name text,
	event_details jsonb,
	domain_id bigint,
	domain_name text,
	context_key text,
	domain_update_ordinal integer,
	previous_event_id bigint,
	environment_name text
);

create table {SCHEMA}{PREFIX}domain_unique_constraints (
	command_id bigint,
	domain_id bigint,
	domain_name text,
	context_key text,
	environment_name text,
	unique_value text,
	unique (environment_name, unique_value)
);

create sequence {SCHEMA}{PREFIX}command_id_seq;
create sequence {SCHEMA}{PREFIX}event_id_seq;

create function {SCHEMA}{PREFIX}next_command_id() returns bigint language sql
	as $$ select nextval('{SCHEMA}{PREFIX}command_id_seq') $$;

create function {SCHEMA}{PREFIX}next_event_id() returns bigint language sql
	as $$ select nextval('{SCHEMA}{PREFIX}event_id_seq') $$;
