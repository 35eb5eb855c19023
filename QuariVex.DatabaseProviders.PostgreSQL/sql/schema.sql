set client_encoding = 'UTF8';

create schema common;
create schema driver;
create schema staff;
create schema operator;
create schema graphics;
create schema script;
create schema assured_delivery;
create schema atd;
create schema replication_branch;
create schema replication_center;
create schema reports;
create schema protocol;

create table common.db_history (
  update_version varchar,
  update_date    timestamp
);

create table common.bconsts (
  id             serial,
  name           varchar primary key,
  value          varchar,
  constant_group varchar
);

create table common.global_params (
  orgname             varchar,
  orgemblem           bytea,
  protmode            integer,
  protflags           integer,
  wtpregulartime      time,
  wtpbreaktime        time,
  wtpovertime1        time,
  wtpntstart          time,
  wtpntend            time,
  wtpworktimetype     integer,
  wtproundtype        integer,
  tmsynconstart       integer,
  tmsyncperiod        integer,
  tmsyncserver        integer,
  pradmmode           integer,
  pradmtime           timestamp,
  pradmperiod         integer,
  pradmday            integer,
  pradmleave          integer,
  pradmbackuppath     varchar,
  wtpadmmode          integer,
  wtpadmtime          timestamp,
  wtpadmperiod        integer,
  wtpadmday           integer,
  wtpadmleave         integer,
  wtpadmbackuppath    varchar,
  enablemsgrouting    integer,
  rconstpassfields    integer,
  rtemppassfields     integer,
  ronceonlypassfields integer,
  usedesktopreader    integer,
  usekomak            integer,
  restrictconstpass   integer,
  usesites            integer,
  protserver          integer,
  passdelmode         integer,
  passactivatetime    integer,
  edittemppass        integer,
  defpersonpriority   integer,
  photowidth          integer,
  snapshottype        integer,
  savedeptreepos      integer,
  msglifetime         integer,
  showobsoletemsgs    integer,
  gsmserver           integer,
  gsmport             integer,
  repl_enable         integer,
  serveroracle        varchar
);

create table driver.types (
  driver_type_id integer
);

create table driver.hosts (
  driver_host_id serial,
  name           varchar
);

create table driver.instances (
  driver_instance_id serial primary key,
  driver_type_id     integer,
  driver_host_id     integer,
  name               varchar
);

create table driver.devices (
  device_id          serial,
  driver_instance_id integer references driver.instances on delete cascade,
  name               varchar,
  device_type_id     integer,
  address            integer,
  visible            boolean,
  active             boolean,
  parent_device_id   integer,
  specific_params    text
);

create table driver.device_menu (
  device_menu_id serial
);

create table driver.ops_groups (
  ops_group_id       serial,
  name               varchar,
  is_sw_group        boolean,
  driver_instance_id integer,
  address            integer,
  can_user_modify    boolean
);

create table driver.hw_ops_group_contents (
  ops_group_id integer,
  device_id    integer,
  can_disarm   boolean
);

create table driver.sw_ops_group_contents (
  sw_ops_group_id integer,
  hw_ops_group_id integer
);

create table driver.device_group_types (
  device_group_type_id serial,
  driver_type_id       integer,
  code                 integer
);

create table driver.device_group_contents (
  owner_device_id      integer,
  member_device_id     integer,
  device_group_type_id integer
);

create table driver.message_types (
  message_type_id serial,
  driver_type_id  integer,
  device_type_id  integer,
  code            integer,
  text            varchar
);

create table driver.action_types (
  action_type_id integer,
  driver_type_id integer,
  device_type_id integer,
  code           integer
);

create table driver.message_profiles (
  message_profile_id serial,
  priority           integer,
  name               varchar,
  font_color         integer,
  back_color         integer,
  sound_repeat       integer,
  message_kind       integer,
  is_system          boolean
);

create table driver.redefined_message_types (
  redefined_message_type_id serial,
  message_type_code         integer,
  message_profile_id        integer,
  text                      varchar,
  sound                     varchar,
  device_id                 integer
);

create sequence staff.gacclname;
create sequence staff.gcard;
create sequence staff.gdictvals;
create sequence staff.gperson;
create sequence staff.gtmzones;
create sequence staff.gtableno;
create sequence staff.sq_cars;
create sequence staff.sq_pass;
create sequence staff.sq_pass_set;
create sequence staff.sq_pass_set_def;
create sequence staff.sq_personfname;
create sequence staff.sq_pass_num_const;
create sequence staff.sq_pass_num_temp;
create sequence staff.sq_pass_num_once;

create table staff.profile_types (
  staff_profile_type_id serial,
  driver_type_id        integer
);

create table staff.profiles (
  staff_profile_id      serial,
  staff_profile_type_id integer,
  name                  varchar,
  description           varchar,
  specific_params       text
);

create table staff.profile_devices (
  staff_profile_id integer,
  device_id        integer,
  link_type        integer,
  params           text
);

create table staff.card (
  cardid       integer,
  fullcardcode varchar,
  carddomain   integer,
  cardabbr     varchar,
  cardstatus   integer,
  blocked      integer
);

create table staff.dictvals (
  dictvalid       integer,
  attributeid     integer,
  attributeval    varchar,
  up_attributeval varchar,
  isystem         integer,
  dv_parentid     integer,
  workplaceorg    varchar,
  workplacedep    varchar
);

create table staff.pass_set (
  setid integer
);

create table staff.pass_set_def (
  defid      integer default nextval('staff.sq_pass_set_def'),
  setid      integer,
  dictvalid  integer,
  is_dictval integer
);

create table staff.personfname (
  id          integer,
  fldstrid    varchar,
  fldname     varchar,
  fldtype     smallint,
  usefield    smallint,
  fldrequired smallint,
  pos         smallint,
  itype       integer
);

create table staff.person (
  personid           integer,
  personcatid        integer,
  name               varchar,
  firstname          varchar,
  secondname         varchar,
  tableno            varchar,
  autotableno        integer,
  corp_code          varchar,
  photo              bytea,
  comments           varchar,
  phone              varchar,
  postid             integer,
  up_name            varchar,
  up_firstname       varchar,
  up_secondname      varchar,
  up_tableno         varchar,
  doctypeid          integer,
  docser             varchar,
  docno              varchar,
  docissuedate       timestamp,
  docissueorganid    integer,
  birthdate          timestamp,
  birthplace         varchar,
  address            varchar,
  sitizenshipid      integer,
  sex                smallint,
  priority           integer,
  depid              integer,
  createdate         timestamptz,
  canconfirmrequests integer,
  blockedcount       integer,
  addfld1            varchar,
  addfld2            varchar,
  addfld3            varchar,
  addfld4            varchar,
  addfld5            varchar,
  addfld6            varchar,
  addfld7            varchar,
  addfld8            varchar,
  addfld9            varchar,
  addfld10           varchar,
  addfld11           varchar,
  addfld12           varchar,
  addfld13           varchar,
  addfld14           varchar,
  addfld15           varchar,
  addfld16           varchar,
  addfld17           varchar,
  addfld18           varchar,
  addfld19           varchar,
  addfld20           varchar
);

create table staff.acclname (
  accesslevel     integer,
  accesslevelname varchar,
  isdefault       smallint,
  issimplified    smallint,
  alno            integer
);

create table staff.pass (
  passid                       integer,
  accesslevel                  integer,
  passkindid                   integer,
  cardid                       integer,
  personid                     integer,
  pincode                      varchar,
  cardstatus                   integer,
  operno                       integer,
  acceptperson                 integer,
  startdate                    timestamptz,
  enddate                      timestamptz,
  visitgoalid                  integer,
  confirmperson                integer,
  returnreasonid               integer,
  noapb                        integer,
  acceptdepid                  integer,
  acceptorgid                  integer,
  starttime                    timestamptz,
  endtime                      timestamptz,
  returndate                   timestamptz,
  passtype                     integer,
  corp_code                    varchar,
  ps_comment                   varchar,
  blockedid                    integer,
  blockeddate                  timestamptz,
  pass_number                  varchar,
  alterdate                    timestamptz,
  createdate                   timestamptz,
  pass_opsgroup_id             integer,
  pass_opsgroup_identification integer
);

create table staff.profile_passes (
  staff_profile_id integer,
  pass_id          integer,
  check_type       integer
);

create table staff.person_locations (
  pass_id integer
);

create table staff.pacclev (
  subdeviceno integer,
  accesslevel integer,
  blockno     integer
);

create table staff.holidays (
  hdate       timestamp,
  name        varchar,
  holidaytype smallint
);

create table staff.time_blocks (
  blockname    varchar,
  blockno      integer,
  period       smallint,
  startdate    timestamp,
  elsnotusehol smallint
);

create table staff.time_zones (
  blockno   integer,
  zoneno    integer,
  zonename  varchar,
  starttime timestamp,
  endtime   timestamp,
  sunday    smallint,
  monday    smallint,
  teusday   smallint,
  wednesday smallint,
  thirsday  smallint,
  friday    smallint,
  saturday  smallint,
  holiday   smallint,
  holiday2  smallint,
  day8      smallint,
  day9      smallint,
  day10     smallint,
  day11     smallint,
  day12     smallint,
  day13     smallint,
  day14     smallint,
  day15     smallint,
  day16     smallint,
  day17     smallint,
  day18     smallint,
  day19     smallint,
  day20     smallint,
  day21     smallint,
  day22     smallint,
  day23     smallint,
  day24     smallint,
  day25     smallint,
  day26     smallint,
  day27     smallint,
  day28     smallint,
  day29     smallint,
  day30     smallint,
  day31     smallint
);

create table staff.control_areas (
  control_area_id        serial,
  parent_control_area_id integer,
  level                  integer,
  name                   varchar,
  visible                boolean,
  enable_counter         boolean,
  enable_attendance      boolean
);

create table staff.pass_points (
  control_area_id integer,
  device_id       integer,
  incoming        boolean
);

create table staff.cars (
  cars_id integer
);

create table staff.ut_user_roles (
  ut_role_id integer,
  operno     integer
);

create function staff.get_first_number_from_string(varchar) returns numeric
  language sql immutable
  as $$ select substring($1 from '[0-9]+')::numeric $$;

create table operator.roles (
  operator_role_id                    serial primary key,
  name                                varchar,
  mapset_id                           integer,
  map_auto_switch                     boolean,
  map_switch_prior                    integer,
  min_trouble_prior                   integer,
  msg_view_flags                      integer,
  ext_msg_view_flags                  integer,
  ext_msg_close_time                  integer,
  tool_panels                         integer,
  lbox_mode                           integer,
  bp_can_block                        boolean,
  dv_perscat                          boolean,
  dv_doctype                          boolean,
  dv_sitizenship                      boolean,
  dv_passkind                         boolean,
  dv_org                              boolean,
  dv_post                             boolean,
  dv_returnreason                     boolean,
  dv_docissueorgan                    boolean,
  dv_visitgoal                        boolean,
  dv_blockedreason                    boolean,
  bp_const                            integer,
  bp_temp                             integer,
  bp_once                             integer,
  bp_const_addfields                  integer,
  bp_temp_addfields                   integer,
  bp_once_addfields                   integer,
  global_search                       integer,
  bp_filter_orgdep                    integer,
  bp_snapshot_type                    integer,
  dv_values                           boolean,
  dv_passform                         boolean,
  bp_usesimple                        boolean,
  bp_usecomplex                       boolean,
  bp_readeraction                     integer,
  bp_scoc_search                      boolean,
  bp_accl_templ_cc                    boolean,
  is_default                          integer,
  use_confirmed_comments              boolean,
  bp_can_change_rpl_route_gal         boolean,
  bp_can_show_personal_data_in_search boolean
);

create table operator.operators (
  operator_id         serial,
  operator_role_id    integer,
  name                varchar,
  password            varchar,
  can_confirm_request boolean
);

create table operator.privileges (
  privilege_group_id integer,
  privilege_id       integer,
  priority           integer
);

create table operator.role_privileges (
  operator_role_id integer,
  priority         integer,
  has_web_login    boolean,
  has_local_login  boolean,
  has_atdpro_login boolean,
  has_bpers_login  boolean,
  has_iks_login    boolean,
  has_replb2_login boolean,
  has_inform_login boolean
);

create table operator.device_permissions (
  device_id        integer,
  operator_role_id integer,
  action_code      integer
);

create table graphics.mapsets (
  mapset_id serial,
  name      varchar
);

create table graphics.map_content (
  map_content_id serial,
  name           varchar,
  format         varchar,
  filename       varchar,
  content        bytea
);

create table graphics.maps (
  map_id           serial,
  mapset_id        integer,
  name             varchar,
  map_content_id   integer,
  priority         integer,
  background_color integer,
  font_color       integer,
  line_color       integer,
  order_no         integer
);

create table graphics.map_devices (
  map_device_id        serial,
  map_id               integer,
  device_id            integer,
  elementtype          integer,
  priority             integer,
  state                integer,
  viewtype             integer,
  rotation             integer,
  show_in_normal_state integer,
  left_coordinate      double precision,
  top_coordinate       double precision,
  zoom                 double precision,
  p1                   integer,
  p2                   integer,
  p3                   integer,
  p4                   integer,
  p5                   integer,
  p6                   integer,
  p7                   integer,
  p8                   integer
);

create table graphics.map_poly (
  map_poly_id   serial,
  map_device_id integer,
  alpha         double precision,
  count_        integer,
  vertexes      bytea
);

create table script.triggers (
  trigger_id       serial,
  script_device_id integer,
  type             integer
);

create table script.device_message_triggers (
  trigger_id             integer,
  device_id              integer,
  driver_message_type_id integer,
  parameters             varchar
);

create table script.actions (
  target_device_id integer,
  script_device_id integer,
  action_type_id   integer,
  params           varchar,
  execution_order  integer
);

create table script.restricted_roles (
  script_device_id integer,
  operator_role_id integer,
  primary key (script_device_id, operator_role_id)
);

create table assured_delivery.access_level_contents_changes ();
create table assured_delivery.access_levels_changes ();
create table assured_delivery.biometrics_changes ();
create table assured_delivery.control_areas_changes ();
create table assured_delivery.holidays_changes ();
create table assured_delivery.ops_groups_changes ();
create table assured_delivery.pass_ops_group_link_changes ();
create table assured_delivery.passes_changes ();
create table assured_delivery.person_photo_changes ();
create table assured_delivery.staff_profiles_changes ();
create table assured_delivery.time_zones_changes ();
create table atd.attendance ();
create table atd.person_list ();
create table atd.rp_report_periods ();
create table atd.rp_reports ();
create table atd.user_actions ();
create table atd.user_prot ();
create table atd.ut_attendance ();
create table atd.ut_doctype ();
create table atd.ut_documents ();
create table atd.ut_interval_types ();
create table atd.ut_line_items ();
create table atd.ut_lines ();
create table atd.ut_lines_dep ();
create table atd.ut_regime_ints ();
create table atd.ut_regimes ();
create table atd.ut_shtat ();
create table atd.ut_shtat_transfer_manual ();
create table atd.ut_sync_errors ();
create table atd.ut_workdays ();
create table atd.ut_workdays_add ();
create table protocol.messages ();
create table replication_branch.branches ();
create table replication_branch.global_access_levels ();
create table replication_branch.history ();
create table replication_branch.info_branches ();
create table replication_branch.info_cards ();
create table replication_branch.info_organization_nodes ();
create table replication_branch.info_passes ();
create table replication_branch.info_persons ();
create table replication_branch.pass_global_access_levels ();
create table replication_branch.pass_targets ();
create table replication_center.branches ();
create table replication_center.change_targets ();
create table replication_center.history ();
create table reports.mail_accepts ();
create table reports.mail_mlists ();
create table reports.rptcaptions ();
create table reports.rptcommon ();
create table reports.rptdateunits ();
create table reports.rptgroups ();
create table reports.rptperiods ();
create table staff.bio_person ();
create table staff.bio_readers ();
create table staff.car_pass ();
create table staff.car_pass_item ();
create table staff.desktop_readers ();
create table staff.mat_value ();
create table staff.mat_values_pass ();
create table staff.ut_app_forms ();
create table staff.ut_applications ();
create table staff.ut_form_items ();
create table staff.ut_roles ();

create function common.trigger_stub() returns trigger language plpgsql as $$ begin return null; end $$;

create trigger tr_access_level_contents_changes_bi before insert on assured_delivery.access_level_contents_changes execute function common.trigger_stub();
create trigger tr_access_levels_changes_bi before insert on assured_delivery.access_levels_changes execute function common.trigger_stub();
create trigger tr_biometrics_changes_bi before insert on assured_delivery.biometrics_changes execute function common.trigger_stub();
create trigger tr_control_areas_changes_bi before insert on assured_delivery.control_areas_changes execute function common.trigger_stub();
create trigger tr_holidays_changes_bi before insert on assured_delivery.holidays_changes execute function common.trigger_stub();
create trigger tr_ops_groups_changes_bi before insert on assured_delivery.ops_groups_changes execute function common.trigger_stub();
create trigger tr_passes_changes_bi before insert on assured_delivery.passes_changes execute function common.trigger_stub();
create trigger tr_pass_ops_group_link_changes_bi before insert on assured_delivery.pass_ops_group_link_changes execute function common.trigger_stub();
create trigger tr_staff_profiles_changes_bi before insert on assured_delivery.staff_profiles_changes execute function common.trigger_stub();
create trigger tr_person_photo_changes_bi before insert on assured_delivery.person_photo_changes execute function common.trigger_stub();
create trigger tr_time_zones_changes_bi before insert on assured_delivery.time_zones_changes execute function common.trigger_stub();
create trigger tr_attendance_ai after insert on atd.attendance execute function common.trigger_stub();
create trigger tr_person_list_bi before insert on atd.person_list execute function common.trigger_stub();
create trigger tr_attendance_bi before insert on atd.attendance execute function common.trigger_stub();
create trigger tr_rp_report_periods_biu_audit before insert or update on atd.rp_report_periods execute function common.trigger_stub();
create trigger tr_rp_reports_biu_audit before insert or update on atd.rp_reports execute function common.trigger_stub();
create trigger tr_user_actions_biu before insert or update on atd.user_actions execute function common.trigger_stub();
create trigger tr_user_prot_bi before insert on atd.user_prot execute function common.trigger_stub();
create trigger tr_ut_doctype_bi before insert on atd.ut_doctype execute function common.trigger_stub();
create trigger tr_ut_attendance_bi before insert on atd.ut_attendance execute function common.trigger_stub();
create trigger tr_ut_documents_aiu_chk_unique after insert or update on atd.ut_documents execute function common.trigger_stub();
create trigger tr_ut_line_items_biu_audit before insert or update on atd.ut_line_items execute function common.trigger_stub();
create trigger tr_ut_documents_bi before insert on atd.ut_documents execute function common.trigger_stub();
create trigger tr_ut_documents_bu_chk_in_use before update on atd.ut_documents execute function common.trigger_stub();
create trigger tr_ut_interval_types_bd before delete on atd.ut_interval_types execute function common.trigger_stub();
create trigger tr_ut_interval_types_biu_audit before insert or update on atd.ut_interval_types execute function common.trigger_stub();
create trigger tr_ut_interval_types_bu before update on atd.ut_interval_types execute function common.trigger_stub();
create trigger tr_ut_lines_dep_bi before insert on atd.ut_lines_dep execute function common.trigger_stub();
create trigger tr_ut_lines_bd before delete on atd.ut_lines execute function common.trigger_stub();
create trigger tr_ut_lines_bi before insert on atd.ut_lines execute function common.trigger_stub();
create trigger tr_ut_lines_biu_audit before insert or update on atd.ut_lines execute function common.trigger_stub();
create trigger tr_ut_lines_bu before update on atd.ut_lines execute function common.trigger_stub();
create trigger tr_ut_regimes_bi before insert on atd.ut_regimes execute function common.trigger_stub();
create trigger tr_ut_regime_ints_biu_audit before insert or update on atd.ut_regime_ints execute function common.trigger_stub();
create trigger tr_ut_regimes_biu_audit before insert or update on atd.ut_regimes execute function common.trigger_stub();
create trigger tr_ut_regimes_bu before update on atd.ut_regimes execute function common.trigger_stub();
create trigger tr_ut_shtat_bi_personid before insert on atd.ut_shtat execute function common.trigger_stub();
create trigger tr_ut_shtat_biu_audit before insert or update on atd.ut_shtat execute function common.trigger_stub();
create trigger tr_ut_shtat_transfer_manual_bi before insert on atd.ut_shtat_transfer_manual execute function common.trigger_stub();
create trigger tr_ut_sync_errors_bi before insert on atd.ut_sync_errors execute function common.trigger_stub();
create trigger tr_ut_workdays_biu_audit before insert or update on atd.ut_workdays execute function common.trigger_stub();
create trigger tr_ut_workdays_add_aiud_log after insert or update or delete on atd.ut_workdays_add execute function common.trigger_stub();
create trigger tr_ut_workdays_add_biu_audit before insert or update on atd.ut_workdays_add execute function common.trigger_stub();
create trigger tr_branches_aiu after insert or update on replication_branch.branches execute function common.trigger_stub();
create trigger tr_branches_bd before delete on replication_branch.branches execute function common.trigger_stub();
create trigger tr_global_access_levels_aiu after insert or update on replication_branch.global_access_levels execute function common.trigger_stub();
create trigger tr_global_access_levels_bd before delete on replication_branch.global_access_levels execute function common.trigger_stub();
create trigger tr_history_bi before insert on replication_branch.history execute function common.trigger_stub();
create trigger tr_info_organization_nodes_au after update on replication_branch.info_organization_nodes execute function common.trigger_stub();
create trigger tr_info_persons_au after update on replication_branch.info_persons execute function common.trigger_stub();
create trigger tr_pass_targets_aiud after insert or update or delete on replication_branch.pass_targets execute function common.trigger_stub();
create trigger tr_change_targets_biu before insert or update on replication_center.change_targets execute function common.trigger_stub();
create trigger tr_mail_accepts_bi before insert on reports.mail_accepts execute function common.trigger_stub();
create trigger tr_rptcommon_bi before insert on reports.rptcommon execute function common.trigger_stub();
create trigger tr_rptperiods_bi before insert on reports.rptperiods execute function common.trigger_stub();
create trigger tr_acclname_bd before delete on staff.acclname execute function common.trigger_stub();
create trigger tr_acclname_bi before insert on staff.acclname execute function common.trigger_stub();
create trigger tr_acclname_bu before update on staff.acclname execute function common.trigger_stub();
create trigger tr_bio_person_bi before insert on staff.bio_person execute function common.trigger_stub();
create trigger tr_staff_bio_person_aiud_repl after insert or update or delete on staff.bio_person execute function common.trigger_stub();
create trigger tr_car_pass_item_bi before insert on staff.car_pass_item execute function common.trigger_stub();
create trigger tr_staff_card_au_repl after update on staff.card execute function common.trigger_stub();
create trigger tr_staff_card_bd_repl before delete on staff.card execute function common.trigger_stub();
create trigger tr_desktop_readers_bi before insert on staff.desktop_readers execute function common.trigger_stub();
create trigger tr_holidays_bi before insert on staff.holidays execute function common.trigger_stub();
create trigger tr_holidays_bu before update on staff.holidays execute function common.trigger_stub();
create trigger tr_mat_value_bi before insert on staff.mat_value execute function common.trigger_stub();
create trigger tr_dictvals_biu before insert or update on staff.dictvals execute function common.trigger_stub();
create trigger tr_dictvals_bu_repl before update on staff.dictvals execute function common.trigger_stub();
create trigger tr_staff_dictvals_aiu_repl after insert or update on staff.dictvals execute function common.trigger_stub();
create trigger tr_staff_dictvals_bd_repl before delete on staff.dictvals execute function common.trigger_stub();
create trigger tr_pass_set_bi before insert on staff.pass_set execute function common.trigger_stub();
create trigger tr_personfname_bi before insert on staff.personfname execute function common.trigger_stub();
create trigger tr_ut_app_forms_bi before insert on staff.ut_app_forms execute function common.trigger_stub();
create trigger tr_ut_roles_bd before delete on staff.ut_roles execute function common.trigger_stub();
create trigger tr_ut_roles_bi before insert on staff.ut_roles execute function common.trigger_stub();
create trigger tr_ut_roles_bu before update on staff.ut_roles execute function common.trigger_stub();
create trigger tr_messages_bd before delete on protocol.messages execute function common.trigger_stub();
create trigger tr_info_branches_ad after delete on replication_branch.info_branches execute function common.trigger_stub();
create trigger tr_info_branches_au after update on replication_branch.info_branches execute function common.trigger_stub();
create trigger tr_info_cards_au after update on replication_branch.info_cards execute function common.trigger_stub();
create trigger tr_info_passes_au after update on replication_branch.info_passes execute function common.trigger_stub();
create trigger tr_pass_global_access_levels_aiud after insert or update or delete on replication_branch.pass_global_access_levels execute function common.trigger_stub();
create trigger tr_branches_au after update on replication_center.branches execute function common.trigger_stub();
create trigger tr_history_bi before insert on replication_center.history execute function common.trigger_stub();
create trigger tr_mail_mlists_bi before insert on reports.mail_mlists execute function common.trigger_stub();
create trigger tr_rptcaptions_bi before insert on reports.rptcaptions execute function common.trigger_stub();
create trigger tr_rptdateunits_bi before insert on reports.rptdateunits execute function common.trigger_stub();
create trigger tr_rptgroups_bi before insert on reports.rptgroups execute function common.trigger_stub();
create trigger tr_bio_readers_bi before insert on staff.bio_readers execute function common.trigger_stub();
create trigger tr_car_pass_bi before insert on staff.car_pass execute function common.trigger_stub();
create trigger tr_cars_bi before insert on staff.cars execute function common.trigger_stub();
create trigger tr_mat_values_pass_bi before insert on staff.mat_values_pass execute function common.trigger_stub();
create trigger tr_pass_ai_last_place after insert on staff.pass execute function common.trigger_stub();
create trigger tr_pass_bd before delete on staff.pass execute function common.trigger_stub();
create trigger tr_pass_bi before insert on staff.pass execute function common.trigger_stub();
create trigger tr_pass_bu_repl before update on staff.pass execute function common.trigger_stub();
create trigger tr_staff_pass_ai_repl after insert on staff.pass execute function common.trigger_stub();
create trigger tr_staff_pass_au_repl after update on staff.pass execute function common.trigger_stub();
create trigger tr_staff_pass_bd_repl before delete on staff.pass execute function common.trigger_stub();
create trigger tr_person_aiu_upper after insert or update on staff.person execute function common.trigger_stub();
create trigger tr_person_aiu after insert or update on staff.person execute function common.trigger_stub();
create trigger tr_person_bu_repl before update on staff.person execute function common.trigger_stub();
create trigger tr_staff_person_aiu_repl after insert or update on staff.person execute function common.trigger_stub();
create trigger tr_staff_person_bd_repl before delete on staff.person execute function common.trigger_stub();
create trigger tr_ut_applications_bi before insert on staff.ut_applications execute function common.trigger_stub();
create trigger tr_ut_form_items_bi before insert on staff.ut_form_items execute function common.trigger_stub();

insert into common.db_history (update_version, update_date) values ('2.1.13', now());

insert into common.global_params default values;

insert into driver.types (driver_type_id) values (5), (256), (368), (370), (371), (376), (1879048192);

insert into driver.hosts (name) values ('localhost');

insert into driver.instances (driver_type_id, driver_host_id, name)
  values (5, currval('driver.hosts_driver_host_id_seq'), 'Внешние команды');

insert into driver.devices (driver_instance_id, name, device_type_id, address, visible, active)
  values (currval('driver.instances_driver_instance_id_seq'), 'Внешние команды', 0, 0, true, true);

insert into staff.profile_types (driver_type_id) values (256);
