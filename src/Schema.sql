-- Catalogue schema. Each statement can run again on an up-to-date database and changes nothing.
-- Dates are timestamp without time zone: the library writes and reads them as UTC.

CREATE TABLE IF NOT EXISTS schema_option (
    key text PRIMARY KEY,
    value text
);

CREATE TABLE IF NOT EXISTS product (
    id uuid PRIMARY KEY,
    name text NOT NULL,
    slug text NOT NULL,
    uses_client_seats boolean NOT NULL,
    uses_hub_revalidation boolean NOT NULL,
    icon_id uuid,
    created_at timestamp NOT NULL,
    updated_at timestamp NOT NULL,
    deleted_at timestamp NULL
);

CREATE TABLE IF NOT EXISTS product_custom_license_field (
    id uuid PRIMARY KEY,
    id_product uuid NOT NULL,
    name text NOT NULL,
    field_key text NOT NULL,
    sort_order integer NOT NULL,
    deleted_at timestamp NULL
);

CREATE TABLE IF NOT EXISTS product_hub_license_policy (
    id uuid PRIMARY KEY,
    id_product uuid NOT NULL,
    revalidation_mode integer NOT NULL,
    validation_ttl_minutes integer,
    refresh_skew_minutes integer,
    grace_period_minutes integer,
    reminder_interval_minutes integer,
    created_at timestamp NOT NULL,
    updated_at timestamp NOT NULL,
    deleted_at timestamp NULL
);

CREATE TABLE IF NOT EXISTS subscription (
    id uuid PRIMARY KEY,
    id_product uuid NOT NULL,
    external_id text,
    start_date timestamp NOT NULL,
    end_date timestamp,
    suspension_status integer NOT NULL,
    auto_renewal boolean NOT NULL,
    subscription_license text,
    subscription_data text,
    deleted_at timestamp NULL
);

CREATE TABLE IF NOT EXISTS "user" (
    id uuid PRIMARY KEY,
    email text NOT NULL,
    password text,
    user_data text,
    login_attempts integer NOT NULL DEFAULT 0,
    last_login_failed timestamp,
    last_login timestamp,
    signature text,
    last_access_ip_address text,
    two_fa_secret text,
    password_recovery_secret text,
    deleted_at timestamp NULL
);

CREATE TABLE IF NOT EXISTS user_access (
    id_user uuid NOT NULL,
    id_subscription uuid NOT NULL,
    access_level integer NOT NULL,
    deleted_at timestamp NULL,
    PRIMARY KEY (id_user, id_subscription)
);
