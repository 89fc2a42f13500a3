-- One row per reading, columns in the order of the INSERT in OnyxII.newReading.
CREATE TABLE reading (
    id serial PRIMARY KEY,
    patient_id integer,
    pulse integer,
    spo integer,
    time timestamp,
    good_reading boolean
);
