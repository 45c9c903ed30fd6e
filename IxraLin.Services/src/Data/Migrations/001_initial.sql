-- IxraLin initial schema. Units: *_g grams, *_p paise, *_bp basis points, *_x100 value x 100.
-- Dates are TEXT yyyy-MM-dd, timestamps TEXT yyyy-MM-ddTHH:mm:ss.fffZ, booleans INTEGER 0/1.
-- No REFERENCES on purpose: cancels keep lines that point at bales and lots which a later edit
-- deletes and rebuilds, and the connection runs with foreign_keys=ON, so an FK would break that edit.
-- Document tables share: status (never inserted, so DEFAULT 'POSTED'), row_version (never inserted,
-- edits do row_version + 1, so NOT NULL DEFAULT 1), created_at_utc (always supplied).
-- Masters and core tables are written by the generic engines, so their created_at_utc has a default.

-- ---------------------------------------------------------------- core
CREATE TABLE companies (
    id INTEGER PRIMARY KEY, name TEXT NOT NULL, legal_name TEXT, address TEXT, phone TEXT, email TEXT,
    gstin TEXT, state_code TEXT, pan TEXT, logo_path TEXT,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);

CREATE TABLE branches (
    id INTEGER PRIMARY KEY, company_id INTEGER NOT NULL, code TEXT, name TEXT NOT NULL,
    address TEXT, phone TEXT, gstin TEXT, state_code TEXT,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);

-- branch_id NULL means every branch of the company; permissions is the list of permission codes.
CREATE TABLE users (
    id INTEGER PRIMARY KEY, company_id INTEGER NOT NULL, branch_id INTEGER,
    user_name TEXT NOT NULL UNIQUE COLLATE NOCASE, full_name TEXT NOT NULL, password_hash TEXT NOT NULL,
    permissions TEXT NOT NULL DEFAULT '',
    is_active INTEGER NOT NULL DEFAULT 1, must_change_password INTEGER NOT NULL DEFAULT 0,
    failed_logins INTEGER NOT NULL DEFAULT 0, locked_until_utc TEXT, last_login_utc TEXT,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);

-- scope: SettingScope (Global 0, Company 1, Branch 2, Machine 3); the unique key backs the upsert.
CREATE TABLE settings (
    id INTEGER PRIMARY KEY, scope INTEGER NOT NULL, scope_id INTEGER NOT NULL, key TEXT NOT NULL, value TEXT,
    updated_by INTEGER, updated_at_utc TEXT,
    UNIQUE (scope, scope_id, key));

-- label is the short year code ('26-27') that document prefixes embed.
CREATE TABLE financial_years (
    id INTEGER PRIMARY KEY, company_id INTEGER NOT NULL, label TEXT NOT NULL,
    start_date TEXT NOT NULL, end_date TEXT NOT NULL,
    UNIQUE (company_id, start_date));

-- The unique key backs EnsureSeriesAsync's ON CONFLICT DO NOTHING.
CREATE TABLE doc_series (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, fy_id INTEGER NOT NULL, doc_type TEXT NOT NULL,
    prefix TEXT NOT NULL, width INTEGER NOT NULL DEFAULT 5, next_no INTEGER NOT NULL DEFAULT 1,
    UNIQUE (branch_id, fy_id, doc_type));

CREATE TABLE audit_log (
    id INTEGER PRIMARY KEY, at_utc TEXT NOT NULL, user_id INTEGER, table_name TEXT NOT NULL, record_id INTEGER,
    action TEXT NOT NULL, old_json TEXT, new_json TEXT, reason TEXT);
CREATE INDEX ix_audit_log_record ON audit_log (table_name, record_id);

CREATE TABLE activity_log (
    id INTEGER PRIMARY KEY, at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    user_id INTEGER, action TEXT NOT NULL, message TEXT);

-- ---------------------------------------------------------------- masters (company scope unless noted)
CREATE TABLE parties (
    id INTEGER PRIMARY KEY, company_id INTEGER NOT NULL, code TEXT, name TEXT NOT NULL,
    phone TEXT, village TEXT, district TEXT, address TEXT, state_code TEXT, gstin TEXT, pan TEXT, email TEXT,
    credit_days INTEGER, aadhaar_last4 TEXT, broker_commission_bp INTEGER,
    bank_account_holder TEXT, bank_account_no TEXT, bank_ifsc TEXT, bank_name TEXT, bank_branch TEXT,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_parties_code ON parties (company_id, code);

CREATE TABLE party_roles (
    id INTEGER PRIMARY KEY, party_id INTEGER NOT NULL, role TEXT NOT NULL,
    UNIQUE (party_id, role));

CREATE TABLE drivers (
    id INTEGER PRIMARY KEY, company_id INTEGER NOT NULL, name TEXT NOT NULL,
    phone TEXT, licence_no TEXT, licence_valid_to TEXT,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);

CREATE TABLE vehicles (
    id INTEGER PRIMARY KEY, company_id INTEGER NOT NULL, number TEXT NOT NULL, vehicle_type TEXT NOT NULL,
    owner_party_id INTEGER, transporter_party_id INTEGER, driver_id INTEGER,
    capacity_g INTEGER, fixed_tare_g INTEGER, fixed_tare_at_utc TEXT,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_vehicles_number ON vehicles (company_id, number);

-- party_id is the billing party for agency bills.
CREATE TABLE agencies (
    id INTEGER PRIMARY KEY, company_id INTEGER NOT NULL, code TEXT NOT NULL, name TEXT NOT NULL,
    agency_type TEXT NOT NULL DEFAULT 'CCI', contact_person TEXT, phone TEXT, address TEXT, party_id INTEGER,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_agencies_code ON agencies (company_id, code);

CREATE TABLE uoms (
    id INTEGER PRIMARY KEY, company_id INTEGER NOT NULL, code TEXT NOT NULL, name TEXT NOT NULL,
    grams_per_unit INTEGER,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_uoms_code ON uoms (company_id, code);

CREATE TABLE taxes (
    id INTEGER PRIMARY KEY, company_id INTEGER NOT NULL, name TEXT NOT NULL,
    gst_rate_bp INTEGER NOT NULL DEFAULT 0, cess_rate_bp INTEGER, effective_from TEXT,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_taxes_name ON taxes (company_id, name);

CREATE TABLE items (
    id INTEGER PRIMARY KEY, company_id INTEGER NOT NULL, code TEXT, name TEXT NOT NULL,
    category TEXT NOT NULL, base_uom_id INTEGER NOT NULL, hsn_code TEXT, tax_id INTEGER,
    track_batches INTEGER NOT NULL DEFAULT 1, min_stock_g INTEGER,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_items_code ON items (company_id, code);

-- varieties.code is deliberately not unique (the catalog says so).
CREATE TABLE varieties (
    id INTEGER PRIMARY KEY, company_id INTEGER NOT NULL, kind TEXT NOT NULL DEFAULT 'COTTON', code TEXT NOT NULL, name TEXT NOT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);

CREATE TABLE grades (
    id INTEGER PRIMARY KEY, company_id INTEGER NOT NULL, applies_to TEXT NOT NULL DEFAULT 'LINT', name TEXT NOT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);

CREATE TABLE bag_types (
    id INTEGER PRIMARY KEY, company_id INTEGER NOT NULL, name TEXT NOT NULL, tare_g INTEGER NOT NULL DEFAULT 0,
    ownership TEXT NOT NULL DEFAULT 'OWN',
    is_active INTEGER NOT NULL DEFAULT 1,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_bag_types_name ON bag_types (company_id, name);

CREATE TABLE packing_sizes (
    id INTEGER PRIMARY KEY, company_id INTEGER NOT NULL, name TEXT NOT NULL, net_g INTEGER NOT NULL,
    bag_type_id INTEGER,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_packing_sizes_name ON packing_sizes (company_id, name);

CREATE TABLE seasons (
    id INTEGER PRIMARY KEY, company_id INTEGER NOT NULL, name TEXT NOT NULL,
    from_date TEXT NOT NULL, to_date TEXT NOT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_seasons_name ON seasons (company_id, name);

-- Godowns, machines and shifts belong to a branch.
CREATE TABLE godowns (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, code TEXT NOT NULL, name TEXT NOT NULL,
    location TEXT, capacity_g INTEGER,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_godowns_code ON godowns (branch_id, code);

CREATE TABLE machines (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, code TEXT NOT NULL, name TEXT NOT NULL,
    machine_type TEXT NOT NULL DEFAULT 'GIN',
    is_active INTEGER NOT NULL DEFAULT 1,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_machines_code ON machines (branch_id, code);

CREATE TABLE shifts (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, name TEXT NOT NULL,
    start_time TEXT NOT NULL, end_time TEXT NOT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_shifts_name ON shifts (branch_id, name);

-- ---------------------------------------------------------------- gate and weighbridge
-- status: OPEN while the vehicle is inside, then closed or CANCELLED.
CREATE TABLE gate_entries (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, business_date TEXT NOT NULL,
    gate_in_no TEXT NOT NULL, gate_out_no TEXT, vehicle_number TEXT NOT NULL, purpose TEXT NOT NULL,
    party_id INTEGER, agency_id INTEGER, item_id INTEGER, variety_id INTEGER, bags INTEGER, reference_no TEXT,
    in_at_utc TEXT NOT NULL, out_at_utc TEXT, status TEXT NOT NULL DEFAULT 'OPEN', remarks TEXT,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);
CREATE INDEX ix_gate_entries_branch ON gate_entries (branch_id, status);

-- net_g stays NULL until the second weight; the documents read only COMPLETED rows.
CREATE TABLE weighments (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, gate_entry_id INTEGER NOT NULL, slip_no TEXT NOT NULL,
    business_date TEXT NOT NULL, gross_g INTEGER, tare_g INTEGER, net_g INTEGER,
    gross_mode TEXT, tare_mode TEXT, gross_at_utc TEXT, tare_at_utc TEXT,
    status TEXT NOT NULL DEFAULT 'PENDING', remarks TEXT,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);
CREATE INDEX ix_weighments_branch ON weighments (branch_id, status);
CREATE INDEX ix_weighments_gate ON weighments (gate_entry_id);

-- ---------------------------------------------------------------- stock ledger
-- A lot. origin_doc_id is polymorphic (table chosen by origin_doc_type).
CREATE TABLE stock_batches (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, batch_no TEXT NOT NULL, item_id INTEGER NOT NULL,
    variety_id INTEGER, origin_doc_type TEXT NOT NULL, origin_doc_id INTEGER NOT NULL,
    owner_kind TEXT NOT NULL DEFAULT 'OWN', owner_party_id INTEGER, agency_id INTEGER, season_id INTEGER,
    moisture_bp INTEGER, created_at_utc TEXT NOT NULL);
CREATE INDEX ix_stock_batches_branch ON stock_batches (branch_id, owner_kind);

-- Balance = SUM(qty_in_g - qty_out_g); each insert names one side only, so both sides default to 0.
CREATE TABLE stock_movements (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, fy_id INTEGER NOT NULL, move_date TEXT NOT NULL,
    godown_id INTEGER NOT NULL, item_id INTEGER NOT NULL, variety_id INTEGER, batch_id INTEGER NOT NULL,
    qty_in_g INTEGER NOT NULL DEFAULT 0, qty_out_g INTEGER NOT NULL DEFAULT 0,
    bags_in INTEGER NOT NULL DEFAULT 0, bags_out INTEGER NOT NULL DEFAULT 0,
    value_p INTEGER NOT NULL DEFAULT 0, doc_type TEXT NOT NULL, doc_id INTEGER NOT NULL, doc_no TEXT NOT NULL,
    remarks TEXT, created_by INTEGER, created_at_utc TEXT NOT NULL);
CREATE INDEX ix_stock_movements_doc ON stock_movements (doc_type, doc_id);
CREATE INDEX ix_stock_movements_batch ON stock_movements (batch_id, godown_id);
CREATE INDEX ix_stock_movements_item ON stock_movements (branch_id, item_id, godown_id);
CREATE INDEX ix_stock_movements_date ON stock_movements (branch_id, move_date);

CREATE TABLE batch_lineage (
    id INTEGER PRIMARY KEY, child_batch_id INTEGER NOT NULL, parent_batch_id INTEGER NOT NULL,
    parent_qty_g INTEGER NOT NULL);
CREATE INDEX ix_batch_lineage_child ON batch_lineage (child_batch_id);

-- ---------------------------------------------------------------- purchase
CREATE TABLE sysalor_purchases (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, fy_id INTEGER NOT NULL, season_id INTEGER,
    bill_no TEXT NOT NULL, bill_date TEXT NOT NULL, supplier_id INTEGER NOT NULL, broker_id INTEGER,
    gate_entry_id INTEGER, weighment_id INTEGER, vehicle_number TEXT,
    godown_id INTEGER NOT NULL, item_id INTEGER NOT NULL, variety_id INTEGER, grade_id INTEGER,
    bags INTEGER NOT NULL DEFAULT 0, gross_g INTEGER NOT NULL, bag_tare_g INTEGER NOT NULL DEFAULT 0,
    bag_deduction_g INTEGER NOT NULL DEFAULT 0,
    moisture_bp INTEGER, moisture_mode TEXT NOT NULL DEFAULT 'WEIGHT', moisture_limit_bp INTEGER NOT NULL DEFAULT 0,
    moisture_kg_per_qtl_g INTEGER NOT NULL DEFAULT 0, moisture_rate_bp INTEGER NOT NULL DEFAULT 0,
    moisture_deduction_g INTEGER NOT NULL DEFAULT 0, net_g INTEGER NOT NULL,
    rate_p INTEGER NOT NULL, effective_rate_p INTEGER NOT NULL, amount_p INTEGER NOT NULL,
    quality_deduction_p INTEGER NOT NULL DEFAULT 0, hamali_p INTEGER NOT NULL DEFAULT 0,
    transport_p INTEGER NOT NULL DEFAULT 0, other_charges_p INTEGER NOT NULL DEFAULT 0, other_charges_note TEXT,
    round_off_p INTEGER NOT NULL DEFAULT 0, payable_p INTEGER NOT NULL,
    broker_commission_bp INTEGER NOT NULL DEFAULT 0, broker_commission_p INTEGER NOT NULL DEFAULT 0,
    advance_p INTEGER NOT NULL DEFAULT 0, advance_account_id INTEGER, remarks TEXT, batch_id INTEGER,
    status TEXT NOT NULL DEFAULT 'POSTED', cancel_reason TEXT,
    created_by INTEGER, created_at_utc TEXT NOT NULL, modified_by INTEGER, modified_at_utc TEXT,
    row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_sysalor_purchases_no ON sysalor_purchases (branch_id, bill_no);
CREATE INDEX ix_sysalor_purchases_date ON sysalor_purchases (branch_id, bill_date);

-- ---------------------------------------------------------------- ginning
CREATE TABLE ginning_batches (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, fy_id INTEGER NOT NULL, season_id INTEGER,
    batch_no TEXT NOT NULL, batch_date TEXT NOT NULL, shift_id INTEGER, machine_id INTEGER, operator_name TEXT,
    owner_kind TEXT NOT NULL DEFAULT 'OWN', owner_party_id INTEGER, agency_id INTEGER, moisture_bp INTEGER,
    input_g INTEGER NOT NULL, output_g INTEGER NOT NULL, remarks TEXT,
    status TEXT NOT NULL DEFAULT 'POSTED', cancel_reason TEXT,
    created_by INTEGER, created_at_utc TEXT NOT NULL, modified_by INTEGER, modified_at_utc TEXT,
    row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_ginning_batches_no ON ginning_batches (branch_id, batch_no);
CREATE INDEX ix_ginning_batches_date ON ginning_batches (branch_id, batch_date);

CREATE TABLE ginning_inputs (
    id INTEGER PRIMARY KEY, ginning_batch_id INTEGER NOT NULL, batch_id INTEGER NOT NULL, godown_id INTEGER NOT NULL,
    item_id INTEGER NOT NULL, variety_id INTEGER, qty_g INTEGER NOT NULL, bags INTEGER NOT NULL DEFAULT 0);
CREATE INDEX ix_ginning_inputs_batch ON ginning_inputs (ginning_batch_id);

CREATE TABLE ginning_outputs (
    id INTEGER PRIMARY KEY, ginning_batch_id INTEGER NOT NULL, item_id INTEGER NOT NULL, variety_id INTEGER,
    godown_id INTEGER NOT NULL, qty_g INTEGER NOT NULL, bags INTEGER NOT NULL DEFAULT 0, output_batch_id INTEGER);
CREATE INDEX ix_ginning_outputs_batch ON ginning_outputs (ginning_batch_id);

-- ---------------------------------------------------------------- bales
-- Opening bales are pressings with is_opening = 1; the regular insert leaves it to the default.
CREATE TABLE bale_pressings (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, fy_id INTEGER NOT NULL, season_id INTEGER,
    press_no TEXT NOT NULL, press_date TEXT NOT NULL, shift_id INTEGER, machine_id INTEGER, operator_name TEXT,
    godown_id INTEGER NOT NULL, owner_kind TEXT NOT NULL DEFAULT 'OWN', owner_party_id INTEGER, agency_id INTEGER,
    staple_x100 INTEGER, mic_x100 INTEGER, strength_x100 INTEGER, trash_bp INTEGER, moisture_bp INTEGER,
    input_g INTEGER NOT NULL DEFAULT 0, output_g INTEGER NOT NULL DEFAULT 0, bale_count INTEGER NOT NULL DEFAULT 0,
    remarks TEXT, is_opening INTEGER NOT NULL DEFAULT 0,
    status TEXT NOT NULL DEFAULT 'POSTED', cancel_reason TEXT,
    created_by INTEGER, created_at_utc TEXT NOT NULL, modified_by INTEGER, modified_at_utc TEXT,
    row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_bale_pressings_no ON bale_pressings (branch_id, press_no);
CREATE INDEX ix_bale_pressings_date ON bale_pressings (branch_id, press_date);

CREATE TABLE bale_pressing_inputs (
    id INTEGER PRIMARY KEY, pressing_id INTEGER NOT NULL, batch_id INTEGER NOT NULL, godown_id INTEGER NOT NULL,
    item_id INTEGER NOT NULL, variety_id INTEGER, qty_g INTEGER NOT NULL);
CREATE INDEX ix_bale_pressing_inputs_pressing ON bale_pressing_inputs (pressing_id);

-- serial is NULL for manual and opening bales. A cancelled pressing marks its bales CANCELLED and
-- frees their numbers, so the bale number is unique among POSTED bales only (per branch and season,
-- case-insensitive, as BaleService checks it).
CREATE TABLE bales (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, season_id INTEGER, pressing_id INTEGER NOT NULL,
    line_no INTEGER NOT NULL, bale_no TEXT NOT NULL, serial INTEGER, item_id INTEGER NOT NULL,
    variety_id INTEGER, grade_id INTEGER, pressed_g INTEGER NOT NULL, batch_id INTEGER NOT NULL,
    status TEXT NOT NULL DEFAULT 'POSTED',
    UNIQUE (pressing_id, line_no), UNIQUE (batch_id));
CREATE UNIQUE INDEX ux_bales_no ON bales (branch_id, COALESCE(season_id, 0), bale_no COLLATE NOCASE) WHERE status = 'POSTED';
CREATE INDEX ix_bales_branch ON bales (branch_id, status, season_id);

CREATE TABLE bale_transfers (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, fy_id INTEGER NOT NULL, transfer_no TEXT NOT NULL,
    transfer_date TEXT NOT NULL, to_godown_id INTEGER NOT NULL, remarks TEXT,
    created_by INTEGER, created_at_utc TEXT NOT NULL);
CREATE UNIQUE INDEX ux_bale_transfers_no ON bale_transfers (branch_id, transfer_no);

CREATE TABLE bale_transfer_lines (
    id INTEGER PRIMARY KEY, transfer_id INTEGER NOT NULL, bale_id INTEGER NOT NULL, from_godown_id INTEGER NOT NULL,
    qty_g INTEGER NOT NULL);
CREATE INDEX ix_bale_transfer_lines_transfer ON bale_transfer_lines (transfer_id);

CREATE TABLE bale_reweighs (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, fy_id INTEGER NOT NULL, reweigh_no TEXT NOT NULL,
    reweigh_date TEXT NOT NULL, bale_id INTEGER NOT NULL, godown_id INTEGER NOT NULL,
    old_g INTEGER NOT NULL, new_g INTEGER NOT NULL, reason TEXT NOT NULL,
    created_by INTEGER, created_at_utc TEXT NOT NULL);
CREATE UNIQUE INDEX ux_bale_reweighs_no ON bale_reweighs (branch_id, reweigh_no);

-- ---------------------------------------------------------------- job work
CREATE TABLE jobwork_receipts (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, fy_id INTEGER NOT NULL, season_id INTEGER,
    receipt_no TEXT NOT NULL, receipt_date TEXT NOT NULL, party_id INTEGER NOT NULL,
    weighment_id INTEGER, vehicle_number TEXT, godown_id INTEGER NOT NULL, item_id INTEGER NOT NULL, variety_id INTEGER,
    bags INTEGER NOT NULL DEFAULT 0, qty_g INTEGER NOT NULL, moisture_bp INTEGER, remarks TEXT, batch_id INTEGER,
    status TEXT NOT NULL DEFAULT 'POSTED', cancel_reason TEXT,
    created_by INTEGER, created_at_utc TEXT NOT NULL, modified_by INTEGER, modified_at_utc TEXT,
    row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_jobwork_receipts_no ON jobwork_receipts (branch_id, receipt_no);
CREATE INDEX ix_jobwork_receipts_date ON jobwork_receipts (branch_id, receipt_date);

-- qty_g is first inserted as a placeholder and set to the line total afterwards.
CREATE TABLE jobwork_deliveries (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, fy_id INTEGER NOT NULL,
    delivery_no TEXT NOT NULL, delivery_date TEXT NOT NULL, party_id INTEGER NOT NULL,
    weighment_id INTEGER, vehicle_number TEXT, qty_g INTEGER NOT NULL DEFAULT 0, bale_count INTEGER NOT NULL DEFAULT 0,
    remarks TEXT,
    status TEXT NOT NULL DEFAULT 'POSTED', cancel_reason TEXT,
    created_by INTEGER, created_at_utc TEXT NOT NULL, modified_by INTEGER, modified_at_utc TEXT,
    row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_jobwork_deliveries_no ON jobwork_deliveries (branch_id, delivery_no);
CREATE INDEX ix_jobwork_deliveries_date ON jobwork_deliveries (branch_id, delivery_date);

-- bale_id is NULL on loose lines.
CREATE TABLE jobwork_delivery_lines (
    id INTEGER PRIMARY KEY, delivery_id INTEGER NOT NULL, line_no INTEGER NOT NULL, item_id INTEGER NOT NULL,
    variety_id INTEGER, godown_id INTEGER NOT NULL, bale_id INTEGER, bags INTEGER NOT NULL DEFAULT 0,
    qty_g INTEGER NOT NULL);
CREATE INDEX ix_jobwork_delivery_lines_delivery ON jobwork_delivery_lines (delivery_id);

-- net_p and round_off_p are signed (negative: the mill owes the party).
CREATE TABLE jobwork_bills (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, fy_id INTEGER NOT NULL,
    bill_no TEXT NOT NULL, bill_date TEXT NOT NULL, party_id INTEGER NOT NULL,
    sysalor_g INTEGER NOT NULL DEFAULT 0, bale_count INTEGER NOT NULL DEFAULT 0,
    ginning_rate_p INTEGER NOT NULL DEFAULT 0, pressing_rate_p INTEGER NOT NULL DEFAULT 0,
    ginning_p INTEGER NOT NULL DEFAULT 0, pressing_p INTEGER NOT NULL DEFAULT 0, other_p INTEGER NOT NULL DEFAULT 0,
    other_note TEXT, taxable_p INTEGER NOT NULL DEFAULT 0, gst_bp INTEGER NOT NULL DEFAULT 0,
    inter_state INTEGER NOT NULL DEFAULT 0,
    cgst_p INTEGER NOT NULL DEFAULT 0, sgst_p INTEGER NOT NULL DEFAULT 0, igst_p INTEGER NOT NULL DEFAULT 0,
    seed_g INTEGER NOT NULL DEFAULT 0, seed_rate_p INTEGER NOT NULL DEFAULT 0, seed_p INTEGER NOT NULL DEFAULT 0,
    round_off_p INTEGER NOT NULL DEFAULT 0, net_p INTEGER NOT NULL DEFAULT 0, remarks TEXT, seed_batch_id INTEGER,
    status TEXT NOT NULL DEFAULT 'POSTED', cancel_reason TEXT,
    created_by INTEGER, created_at_utc TEXT NOT NULL, modified_by INTEGER, modified_at_utc TEXT,
    row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_jobwork_bills_no ON jobwork_bills (branch_id, bill_no);

-- Any link row marks the batch or pressing as billed; cancelling the bill deletes its links.
CREATE TABLE jobwork_bill_work (
    id INTEGER PRIMARY KEY, bill_id INTEGER NOT NULL, ginning_batch_id INTEGER, pressing_id INTEGER,
    CHECK ((ginning_batch_id IS NULL) <> (pressing_id IS NULL)));
CREATE INDEX ix_jobwork_bill_work_bill ON jobwork_bill_work (bill_id);
CREATE UNIQUE INDEX ux_jobwork_bill_work_batch ON jobwork_bill_work (ginning_batch_id) WHERE ginning_batch_id IS NOT NULL;
CREATE UNIQUE INDEX ux_jobwork_bill_work_pressing ON jobwork_bill_work (pressing_id) WHERE pressing_id IS NOT NULL;

-- ---------------------------------------------------------------- agency (CCI)
CREATE TABLE agency_arrivals (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, fy_id INTEGER NOT NULL, season_id INTEGER,
    arrival_no TEXT NOT NULL, arrival_date TEXT NOT NULL, agency_id INTEGER NOT NULL,
    weighment_id INTEGER, vehicle_number TEXT, farmer_name TEXT NOT NULL, village TEXT, agency_ref TEXT,
    godown_id INTEGER NOT NULL, item_id INTEGER NOT NULL, variety_id INTEGER,
    bags INTEGER NOT NULL DEFAULT 0, qty_g INTEGER NOT NULL, moisture_bp INTEGER,
    rate_p INTEGER NOT NULL DEFAULT 0, amount_p INTEGER NOT NULL DEFAULT 0, remarks TEXT, batch_id INTEGER,
    status TEXT NOT NULL DEFAULT 'POSTED', cancel_reason TEXT,
    created_by INTEGER, created_at_utc TEXT NOT NULL, modified_by INTEGER, modified_at_utc TEXT,
    row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_agency_arrivals_no ON agency_arrivals (branch_id, arrival_no);
CREATE INDEX ix_agency_arrivals_date ON agency_arrivals (branch_id, arrival_date);

CREATE TABLE agency_dispatches (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, fy_id INTEGER NOT NULL,
    dispatch_no TEXT NOT NULL, dispatch_date TEXT NOT NULL, agency_id INTEGER NOT NULL,
    weighment_id INTEGER, vehicle_number TEXT, do_no TEXT, buyer_name TEXT,
    qty_g INTEGER NOT NULL DEFAULT 0, bale_count INTEGER NOT NULL DEFAULT 0, remarks TEXT,
    status TEXT NOT NULL DEFAULT 'POSTED', cancel_reason TEXT,
    created_by INTEGER, created_at_utc TEXT NOT NULL, modified_by INTEGER, modified_at_utc TEXT,
    row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_agency_dispatches_no ON agency_dispatches (branch_id, dispatch_no);
CREATE INDEX ix_agency_dispatches_date ON agency_dispatches (branch_id, dispatch_date);

CREATE TABLE agency_dispatch_lines (
    id INTEGER PRIMARY KEY, dispatch_id INTEGER NOT NULL, line_no INTEGER NOT NULL, item_id INTEGER NOT NULL,
    variety_id INTEGER, godown_id INTEGER NOT NULL, bale_id INTEGER, bags INTEGER NOT NULL DEFAULT 0,
    qty_g INTEGER NOT NULL);
CREATE INDEX ix_agency_dispatch_lines_dispatch ON agency_dispatch_lines (dispatch_id);

CREATE TABLE agency_bills (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, fy_id INTEGER NOT NULL,
    bill_no TEXT NOT NULL, bill_date TEXT NOT NULL, agency_id INTEGER NOT NULL, party_id INTEGER NOT NULL,
    sysalor_g INTEGER NOT NULL DEFAULT 0, lint_g INTEGER NOT NULL DEFAULT 0, bale_count INTEGER NOT NULL DEFAULT 0,
    ginning_rate_p INTEGER NOT NULL DEFAULT 0, pressing_rate_p INTEGER NOT NULL DEFAULT 0,
    ginning_p INTEGER NOT NULL DEFAULT 0, pressing_p INTEGER NOT NULL DEFAULT 0, other_p INTEGER NOT NULL DEFAULT 0,
    other_note TEXT, taxable_p INTEGER NOT NULL DEFAULT 0, gst_bp INTEGER NOT NULL DEFAULT 0,
    inter_state INTEGER NOT NULL DEFAULT 0,
    cgst_p INTEGER NOT NULL DEFAULT 0, sgst_p INTEGER NOT NULL DEFAULT 0, igst_p INTEGER NOT NULL DEFAULT 0,
    deduction_p INTEGER NOT NULL DEFAULT 0, deduction_note TEXT,
    seed_g INTEGER NOT NULL DEFAULT 0, seed_rate_p INTEGER NOT NULL DEFAULT 0, seed_p INTEGER NOT NULL DEFAULT 0,
    round_off_p INTEGER NOT NULL DEFAULT 0, net_p INTEGER NOT NULL DEFAULT 0, remarks TEXT, seed_batch_id INTEGER,
    status TEXT NOT NULL DEFAULT 'POSTED', cancel_reason TEXT,
    created_by INTEGER, created_at_utc TEXT NOT NULL, modified_by INTEGER, modified_at_utc TEXT,
    row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_agency_bills_no ON agency_bills (branch_id, bill_no);

CREATE TABLE agency_bill_work (
    id INTEGER PRIMARY KEY, bill_id INTEGER NOT NULL, ginning_batch_id INTEGER, pressing_id INTEGER,
    CHECK ((ginning_batch_id IS NULL) <> (pressing_id IS NULL)));
CREATE INDEX ix_agency_bill_work_bill ON agency_bill_work (bill_id);
CREATE UNIQUE INDEX ux_agency_bill_work_batch ON agency_bill_work (ginning_batch_id) WHERE ginning_batch_id IS NOT NULL;
CREATE UNIQUE INDEX ux_agency_bill_work_pressing ON agency_bill_work (pressing_id) WHERE pressing_id IS NOT NULL;

-- ---------------------------------------------------------------- sales
CREATE TABLE sales_invoices (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, fy_id INTEGER NOT NULL,
    invoice_no TEXT NOT NULL, invoice_date TEXT NOT NULL, customer_id INTEGER NOT NULL,
    customer_gstin TEXT, place_of_supply TEXT, inter_state INTEGER NOT NULL DEFAULT 0,
    gate_entry_id INTEGER, weighment_id INTEGER, vehicle_number TEXT,
    taxable_p INTEGER NOT NULL DEFAULT 0, cgst_p INTEGER NOT NULL DEFAULT 0, sgst_p INTEGER NOT NULL DEFAULT 0,
    igst_p INTEGER NOT NULL DEFAULT 0, round_off_p INTEGER NOT NULL DEFAULT 0, total_p INTEGER NOT NULL DEFAULT 0,
    remarks TEXT,
    eway_bill_no TEXT, eway_bill_date TEXT, transporter_name TEXT, transporter_id TEXT, lr_no TEXT, distance_km INTEGER,
    status TEXT NOT NULL DEFAULT 'POSTED', cancel_reason TEXT,
    created_by INTEGER, created_at_utc TEXT NOT NULL, modified_by INTEGER, modified_at_utc TEXT,
    row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_sales_invoices_no ON sales_invoices (branch_id, invoice_no);
CREATE INDEX ix_sales_invoices_date ON sales_invoices (branch_id, invoice_date);

-- rate_p is paise per rate_basis_g grams (100000 = per quintal, or the candy weight).
CREATE TABLE sales_invoice_lines (
    id INTEGER PRIMARY KEY, invoice_id INTEGER NOT NULL, line_no INTEGER NOT NULL, item_id INTEGER NOT NULL,
    variety_id INTEGER, godown_id INTEGER NOT NULL, hsn_code TEXT, bags INTEGER NOT NULL DEFAULT 0,
    qty_g INTEGER NOT NULL, rate_p INTEGER NOT NULL, rate_basis_g INTEGER NOT NULL DEFAULT 100000,
    taxable_p INTEGER NOT NULL DEFAULT 0, gst_rate_bp INTEGER NOT NULL DEFAULT 0,
    cgst_p INTEGER NOT NULL DEFAULT 0, sgst_p INTEGER NOT NULL DEFAULT 0, igst_p INTEGER NOT NULL DEFAULT 0);
CREATE INDEX ix_sales_invoice_lines_invoice ON sales_invoice_lines (invoice_id);

CREATE TABLE sales_line_lots (
    id INTEGER PRIMARY KEY, line_id INTEGER NOT NULL, batch_id INTEGER NOT NULL, qty_g INTEGER NOT NULL);
CREATE INDEX ix_sales_line_lots_line ON sales_line_lots (line_id);

CREATE TABLE sales_line_bales (
    id INTEGER PRIMARY KEY, line_id INTEGER NOT NULL, bale_id INTEGER NOT NULL, qty_g INTEGER NOT NULL);
CREATE INDEX ix_sales_line_bales_line ON sales_line_bales (line_id);
CREATE INDEX ix_sales_line_bales_bale ON sales_line_bales (bale_id);

-- One weighment feeds at most one POSTED document of each kind; a cancel frees it.
CREATE UNIQUE INDEX ux_sysalor_purchases_weighment ON sysalor_purchases (weighment_id) WHERE status = 'POSTED' AND weighment_id IS NOT NULL;
CREATE UNIQUE INDEX ux_jobwork_receipts_weighment ON jobwork_receipts (weighment_id) WHERE status = 'POSTED' AND weighment_id IS NOT NULL;
CREATE UNIQUE INDEX ux_jobwork_deliveries_weighment ON jobwork_deliveries (weighment_id) WHERE status = 'POSTED' AND weighment_id IS NOT NULL;
CREATE UNIQUE INDEX ux_agency_arrivals_weighment ON agency_arrivals (weighment_id) WHERE status = 'POSTED' AND weighment_id IS NOT NULL;
CREATE UNIQUE INDEX ux_agency_dispatches_weighment ON agency_dispatches (weighment_id) WHERE status = 'POSTED' AND weighment_id IS NOT NULL;
CREATE UNIQUE INDEX ux_sales_invoices_weighment ON sales_invoices (weighment_id) WHERE status = 'POSTED' AND weighment_id IS NOT NULL;

-- ---------------------------------------------------------------- accounts
-- opening_p is signed (debit positive) and defaults to 0 because balances add it without COALESCE.
CREATE TABLE accounts (
    id INTEGER PRIMARY KEY, company_id INTEGER NOT NULL, name TEXT NOT NULL, kind TEXT NOT NULL,
    system_key TEXT, party_id INTEGER, opening_p INTEGER NOT NULL DEFAULT 0,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_by INTEGER, created_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    modified_by INTEGER, modified_at_utc TEXT, row_version INTEGER NOT NULL DEFAULT 1);
-- Posting looks up system accounts by key and party accounts by party alone (no company filter).
CREATE UNIQUE INDEX ux_accounts_system_key ON accounts (company_id, system_key) WHERE system_key IS NOT NULL;
CREATE UNIQUE INDEX ux_accounts_party ON accounts (party_id) WHERE party_id IS NOT NULL;
CREATE INDEX ix_accounts_kind ON accounts (company_id, kind);

-- Postings keep one voucher per source document and rewrite it; manual vouchers have no source id.
CREATE TABLE vouchers (
    id INTEGER PRIMARY KEY, branch_id INTEGER NOT NULL, fy_id INTEGER NOT NULL, voucher_no TEXT NOT NULL,
    voucher_date TEXT NOT NULL, voucher_type TEXT NOT NULL, source_doc_type TEXT NOT NULL DEFAULT 'MANUAL',
    source_doc_id INTEGER, amount_p INTEGER NOT NULL DEFAULT 0, narration TEXT, mode TEXT, reference TEXT,
    status TEXT NOT NULL DEFAULT 'POSTED', cancel_reason TEXT,
    created_by INTEGER, created_at_utc TEXT NOT NULL, modified_by INTEGER, modified_at_utc TEXT,
    row_version INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX ux_vouchers_source ON vouchers (source_doc_type, source_doc_id) WHERE source_doc_id IS NOT NULL;
CREATE INDEX ix_vouchers_date ON vouchers (branch_id, voucher_date);

CREATE TABLE voucher_lines (
    id INTEGER PRIMARY KEY, voucher_id INTEGER NOT NULL, account_id INTEGER NOT NULL,
    debit_p INTEGER NOT NULL DEFAULT 0, credit_p INTEGER NOT NULL DEFAULT 0);
CREATE INDEX ix_voucher_lines_voucher ON voucher_lines (voucher_id);
CREATE INDEX ix_voucher_lines_account ON voucher_lines (account_id);
