-- The server's tables and procedures that the batch tasks use, in MariaDB. Loading this file
-- starts afresh.
DROP TABLE IF EXISTS DocumentBatchPatient, DocumentBatch, Patient, Measure, ListRuleMeasure, ListProductParameter;

CREATE TABLE DocumentBatch (
    DocumentBatchUid CHAR(36) PRIMARY KEY,
    BatchType VARCHAR(50) NOT NULL,
    Description TEXT,
    ReportParametersXml TEXT,
    SummaryReportIntermediateXml LONGTEXT,
    SummaryReportXml LONGTEXT,
    SummaryReportExportXml LONGTEXT,
    SummaryReportExportFilename VARCHAR(255),
    PatientReportBatchExportFilename VARCHAR(255),
    Aggregate_Error TEXT,
    Aggregate_RuleNumber INT,
    Aggregate_StartDateTime DATETIME,
    Aggregate_PatientNumber INT,
    Aggregate_TotalPatientNumber INT,
    Individual_StartDateTime DATETIME
);

CREATE TABLE DocumentBatchPatient (
    DocumentBatchPatientUid CHAR(36) PRIMARY KEY,
    DocumentBatchUid CHAR(36) NOT NULL REFERENCES DocumentBatch (DocumentBatchUid) ON DELETE CASCADE,
    PatientUid CHAR(36) NOT NULL,
    PatientReportXml LONGTEXT,
    Error TEXT
);

CREATE TABLE Patient (
    PatientUid CHAR(36) PRIMARY KEY,
    FirstName VARCHAR(100) NOT NULL,
    LastName VARCHAR(100) NOT NULL,
    BirthDate DATE NOT NULL
);

CREATE TABLE Measure (
    MeasureUid CHAR(36) PRIMARY KEY,
    BatchType VARCHAR(50) NOT NULL,
    MeasureID VARCHAR(50) NOT NULL,
    MeasureName VARCHAR(255) NOT NULL
);

CREATE TABLE ListRuleMeasure (
    RuleMeasureUid CHAR(36) PRIMARY KEY,
    Name VARCHAR(50) NOT NULL,
    Cat1_XSLT TEXT,
    Cat1_XSL TEXT,
    Cat3_GeneratorAQN VARCHAR(255),
    Cat3_XSLT TEXT,
    Cat3_XSL TEXT,
    Cat3_Final_XSLT TEXT,
    Cat3_PatientDetail_XSLT TEXT,
    Cat3_PatientDetail_XSL TEXT,
    Cat3_FieldMapping TEXT
);

CREATE TABLE ListProductParameter (
    ListProductParameterUid CHAR(36) PRIMARY KEY,
    ParameterName VARCHAR(100) NOT NULL,
    IntegerValue INT
);

-- MeasureUid: a comma-separated list of measure uids. Each Get procedure returns the
-- comma-separated MeasureIDs or MeasureNames of its batch type's measures among them, NULL when
-- there are none.
DROP PROCEDURE IF EXISTS GetMeasureList;
CREATE PROCEDURE GetMeasureList(IN batchType VARCHAR(50), IN MeasureUid TEXT, IN names BOOL)
    SELECT GROUP_CONCAT(IF(names, m.MeasureName, m.MeasureID) ORDER BY m.MeasureID) FROM Measure m WHERE m.BatchType = batchType AND FIND_IN_SET(m.MeasureUid, MeasureUid);
DROP PROCEDURE IF EXISTS CQMGetMeasureIDs;
CREATE PROCEDURE CQMGetMeasureIDs(IN MeasureUid TEXT) CALL GetMeasureList('CQM', MeasureUid, FALSE);
DROP PROCEDURE IF EXISTS PQRSGetMeasureIDs;
CREATE PROCEDURE PQRSGetMeasureIDs(IN MeasureUid TEXT) CALL GetMeasureList('PQRS', MeasureUid, FALSE);
DROP PROCEDURE IF EXISTS HEDISGetMeasureIDs;
CREATE PROCEDURE HEDISGetMeasureIDs(IN MeasureUid TEXT) CALL GetMeasureList('HEDIS', MeasureUid, FALSE);
DROP PROCEDURE IF EXISTS CQMGetMeasureNames;
CREATE PROCEDURE CQMGetMeasureNames(IN MeasureUid TEXT) CALL GetMeasureList('CQM', MeasureUid, TRUE);
DROP PROCEDURE IF EXISTS PQRSGetMeasureNames;
CREATE PROCEDURE PQRSGetMeasureNames(IN MeasureUid TEXT) CALL GetMeasureList('PQRS', MeasureUid, TRUE);
DROP PROCEDURE IF EXISTS HEDISGetMeasureNames;
CREATE PROCEDURE HEDISGetMeasureNames(IN MeasureUid TEXT) CALL GetMeasureList('HEDIS', MeasureUid, TRUE);

DROP PROCEDURE IF EXISTS ClearDocumentBatchErrors;
CREATE PROCEDURE ClearDocumentBatchErrors(IN documentBatchUid CHAR(36))
    UPDATE DocumentBatchPatient p SET p.Error = NULL WHERE p.DocumentBatchUid = documentBatchUid;
DROP PROCEDURE IF EXISTS ClearDocumentBatch;
CREATE PROCEDURE ClearDocumentBatch(IN documentBatchUid CHAR(36))
    UPDATE DocumentBatchPatient p SET p.PatientReportXml = NULL, p.Error = NULL WHERE p.DocumentBatchUid = documentBatchUid;

-- The stylesheets and the aggregate generator of each batch type. Cat1 turns a patient's
-- intermediate XML into the report (XSLT) and renders it (XSL); Cat3 turns a batch's intermediate
-- XML into the summary, renders it with a link on each total, makes the export, and lists the
-- patients behind a total.
INSERT INTO ListRuleMeasure VALUES (UUID(), 'CQM',
'<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output omit-xml-declaration="yes"/>
<xsl:template match="/PatientIntermediate">
<ClinicalDocument type="{@DocumentType}">
<patient name="{@FirstName} {@LastName}" birthDate="{@BirthDate}"/>
<reportingPeriod start="{@StartDate}" end="{@EndDate}"/>
<measures><xsl:for-each select="Measure"><measure id="{@ID}"/></xsl:for-each></measures>
</ClinicalDocument>
</xsl:template>
</xsl:stylesheet>',
'<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/ClinicalDocument">
<html><body>
<h1><xsl:value-of select="patient/@name"/></h1>
<p>Born <xsl:value-of select="patient/@birthDate"/>; reporting period <xsl:value-of select="reportingPeriod/@start"/> to <xsl:value-of select="reportingPeriod/@end"/></p>
<ul><xsl:for-each select="measures/measure"><li><xsl:value-of select="@id"/></li></xsl:for-each></ul>
</body></html>
</xsl:template>
</xsl:stylesheet>',
'cyviRix.PQRS.ServerUtil.AggregateReportGenerator, cyviRix.PQRS.ServerUtil',
'<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output omit-xml-declaration="yes"/>
<xsl:template match="/AggregateIntermediate">
<AggregateSummary DocumentBatchUid="{@DocumentBatchUid}" StartDate="{@StartDate}" EndDate="{@EndDate}" Provider="{@Provider}">
<xsl:for-each select="Measure"><Measure ID="{@ID}" Total="{count(../Patient)}"/></xsl:for-each>
</AggregateSummary>
</xsl:template>
</xsl:stylesheet>',
'<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/AggregateSummary">
<html><body>
<h1><xsl:value-of select="@Provider"/>, <xsl:value-of select="@StartDate"/> to <xsl:value-of select="@EndDate"/></h1>
<table><tr><th>Measure</th><th>Patients</th></tr>
<xsl:for-each select="Measure"><tr><td><xsl:value-of select="@ID"/></td><td><a href="Parse.htm/prmLinkTotals?DocumentBatchUid={../@DocumentBatchUid}&amp;MeasureID={@ID}"><xsl:value-of select="@Total"/></a></td></tr></xsl:for-each>
</table>
</body></html>
</xsl:template>
</xsl:stylesheet>',
'<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output omit-xml-declaration="yes"/>
<xsl:template match="/AggregateSummary">
<QualityReport provider="{@Provider}" start="{@StartDate}" end="{@EndDate}">
<xsl:for-each select="Measure"><measure id="{@ID}" reportedPatients="{@Total}"/></xsl:for-each>
</QualityReport>
</xsl:template>
</xsl:stylesheet>',
'<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output omit-xml-declaration="yes"/>
<xsl:template match="/PatientDetail">
<PatientList DocumentBatchUid="{@DocumentBatchUid}" MeasureID="{@MeasureID}">
<xsl:for-each select="Patient"><xsl:sort select="@LastName"/><Patient Name="{@LastName}, {@FirstName}" BirthDate="{@BirthDate}"/></xsl:for-each>
</PatientList>
</xsl:template>
</xsl:stylesheet>',
'<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/PatientList">
<html><body>
<h1>Patients of measure <xsl:value-of select="@MeasureID"/></h1>
<ul><xsl:for-each select="Patient"><li><xsl:value-of select="@Name"/> (<xsl:value-of select="@BirthDate"/>)</li></xsl:for-each></ul>
<a href="Parse.htm/GoToSummary?DocumentBatchUid={@DocumentBatchUid}">Back to summary</a>
</body></html>
</xsl:template>
</xsl:stylesheet>',
NULL);
INSERT INTO ListRuleMeasure SELECT UUID(), 'PQRS', Cat1_XSLT, Cat1_XSL, Cat3_GeneratorAQN, Cat3_XSLT, Cat3_XSL, Cat3_Final_XSLT, Cat3_PatientDetail_XSLT, Cat3_PatientDetail_XSL, Cat3_FieldMapping FROM ListRuleMeasure WHERE Name = 'CQM';
INSERT INTO ListRuleMeasure SELECT UUID(), 'HEDIS', Cat1_XSLT, Cat1_XSL, Cat3_GeneratorAQN, Cat3_XSLT, Cat3_XSL, Cat3_Final_XSLT, Cat3_PatientDetail_XSLT, Cat3_PatientDetail_XSL, Cat3_FieldMapping FROM ListRuleMeasure WHERE Name = 'CQM';
