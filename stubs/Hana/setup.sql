-- Stand-in for SAP HANA: sets up PostgreSQL for a HANA user and company. Run with psql as the
-- superuser:  psql -v user=elx -v password=secret -v schema=SBOTEST -f setup.sql
-- The user gets a role and a database of its own name (psqlODBC ignores HANA's CS and
-- DATABASENAME, so libpq connects to the database named like the user), the company schema as
-- its search_path, HANA's one-row DUMMY table, IFNULL and UPPER of a number.
CREATE ROLE :"user" LOGIN PASSWORD :'password';
CREATE DATABASE :"user" OWNER :"user";
\connect :"user"
CREATE SCHEMA :"schema" AUTHORIZATION :"user";
ALTER ROLE :"user" SET search_path = :"schema", public;
CREATE TABLE public.dummy (dummy varchar(1));
INSERT INTO public.dummy VALUES ('X');
GRANT SELECT ON public.dummy TO PUBLIC;
CREATE FUNCTION public.ifnull(numeric, numeric) RETURNS numeric LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE FUNCTION public.ifnull(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE FUNCTION public.ifnull(timestamp, timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
-- HANA's UPPER also takes numbers, as the object generator's line queries give it the key column.
CREATE FUNCTION public.upper(integer) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT upper($1::text)';
